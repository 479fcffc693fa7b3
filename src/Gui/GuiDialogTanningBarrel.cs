/*
 * Client dialog for a barrel block entity that shows solid slots 0–15 in a four-column grid and
 * reads slot 16 as liquid for a level meter and a text summary. The summary also predicts the
 * output and sealing time. SetupDialog builds the dialog on open, and rendering rebuilds it from
 * scratch whenever the number of visible rows changes. Slot grid packets reach the block entity
 * through SendInventoryPacket, while UpdateContents refreshes the meter and summary without a
 * rebuild. The seal button sends a request and ignores further clicks until OnSealRejected clears
 * the pending flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using tanningbarrel.Processing;

namespace tanningbarrel.Gui;

public class GuiDialogTanningBarrel : GuiDialogBlockEntity
{
    private const int SlotsPerRow = 4;

    /// <summary>
    /// Screen side claimed in OnGuiOpened and released in OnGuiClosed; it also picks left or right
    /// alignment.
    /// </summary>
    private EnumPosFlag screenPos;
    /// <summary>
    /// Row count the current composer was built with; OnRenderGUI compares a fresh count against it
    /// to decide on a rebuild.
    /// </summary>
    private int displayedRows;
    /// <summary>
    /// Kept in a field so that a rebuilt dialog shows the same seal status text.
    /// </summary>
    private string sealStatus = "";
    /// <summary>
    /// Set when a seal request is sent; only OnSealRejected clears it in this class.
    /// </summary>
    private bool sealRequestPending;

    public override double DrawOrder => 0.2;

    public GuiDialogTanningBarrel(
        string dialogTitle,
        InventoryBase inventory,
        BlockPos blockEntityPos,
        ICoreClientAPI capi
    )
        : base(dialogTitle, inventory, blockEntityPos, capi) { }

    private void DrawLiquidMeter(Context ctx, ImageSurface surface, ElementBounds bounds)
    {
        // Slot 16 holds the liquid, and slots 0–15 are solids.
        ItemSlot liquidSlot = Inventory[TanningBarrelConstants.LiquidSlotIndex];
        if (liquidSlot.Empty)
        {
            return;
        }

        ItemStack liquidStack = liquidSlot.Itemstack;
        WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(liquidStack);
        // A missing or non-positive ItemsPerLitre leaves the meter undrawn rather than dividing by
        // it.
        if (props is null || props.ItemsPerLitre <= 0)
        {
            return;
        }

        // Litres divided by 150, clamped to 0..1; the float ItemsPerLitre keeps it fractional.
        // For example, 300 items at 100 per litre is 3 litres, giving a ratio of 0.02.
        double fillRatio = Math.Clamp(
            liquidStack.StackSize / props.ItemsPerLitre / (double)TanningBarrelConstants.LiquidCapacityLitres,
            0,
            1
        );

        // Distance from the top to the liquid surface; with InnerHeight 180 and a ratio of 0.25
        // this is 135, so the filled rectangle covers the bottom 45 units.
        double fillHeight = (1 - fillRatio) * bounds.InnerHeight;
        ctx.Rectangle(0, fillHeight, bounds.InnerWidth, bounds.InnerHeight - fillHeight);

        // Uses the liquid's own texture and falls back to the collectible's inContainerTexture
        // attribute, resolved in that collectible's domain.
        CompositeTexture texture =
            props.Texture
            ?? liquidStack.Collectible.Attributes?["inContainerTexture"].AsObject<CompositeTexture>(
                null,
                liquidStack.Collectible.Code.Domain
            );
        if (texture is null)
        {
            return;
        }

        // The scale enlarges the texture pattern three times, and Save and Restore keep that scale
        // off later drawing on the context.
        ctx.Save();
        Matrix matrix = ctx.Matrix;
        matrix.Scale(GuiElement.scaled(3), GuiElement.scaled(3));
        ctx.Matrix = matrix;

        AssetLocation liquidTexture = texture.Base.Clone().WithPathAppendixOnce(".png");
        GuiElement.fillWithPattern(capi, ctx, liquidTexture, true, false, texture.Alpha);

        ctx.Restore();
    }

    /// <summary>
    /// Returns 1 to 4 rows. It first finds the lowest row holding an item, then adds a row whenever
    /// every shown slot is full, so a free row appears. For example, with slots 0–3 full it returns
    /// 2, and with only slot 5 full it returns 2 because slot 0 stays empty.
    /// </summary>
    private int CalculateVisibleRows()
    {
        int visibleRows = 1;

        for (int i = 0; i < TanningBarrelConstants.SolidSlotCount; i++)
        {
            if (!Inventory[i].Empty)
            {
                visibleRows = Math.Max(visibleRows, (i / SlotsPerRow) + 1);
            }
        }

        // Stops at 4 rows, which covers the 16 solid slots.
        for (; visibleRows < 4; visibleRows++)
        {
            bool rowFilled = true;
            for (int s = 0; s < visibleRows * SlotsPerRow; s++)
            {
                if (Inventory[s].Empty)
                {
                    rowFilled = false;
                    break;
                }
            }

            if (!rowFilled)
            {
                break;
            }
        }

        return visibleRows;
    }

    private void SetupDialog()
    {
        int rows = CalculateVisibleRows();
        displayedRows = rows;

        // Slot indices the grid shows; only the first rows*4 inventory slots appear, so slot 16
        // never enters the grid.
        int[] slotIndices = new int[rows * SlotsPerRow];
        for (int i = 0; i < slotIndices.Length; i++)
        {
            slotIndices[i] = i;
        }

        ElementBounds slotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 20, 55, SlotsPerRow, rows);
        ElementBounds liquidBarBounds = ElementBounds.Fixed(270, 55, 44, 180);
        ElementBounds contentsBounds = ElementBounds.Fixed(335, 55, 220, 220);

        // The seal button and status sit 20 units below the slot grid, whose height follows the
        // row count.
        double sealRowY = slotBounds.fixedY + slotBounds.fixedHeight + 20;
        // The background fits to its children, so this bounds, placed 65 below the button row,
        // stretches the dialog past it.
        ElementBounds spacerBounds = ElementBounds.Fixed(EnumDialogArea.None, 30, sealRowY + 65, 280, 40);
        ElementBounds backgroundBounds = ElementBounds
            .Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding)
            .WithSizing(ElementSizing.FitToChildren)
            .WithChildren(spacerBounds);

        // Aligned to the side held in screenPos and offset inward from that screen edge.
        ElementBounds dialogBounds = ElementStdBounds
            .AutosizedMainDialog.WithFixedAlignmentOffset(
                IsRight(screenPos) ? -GuiStyle.DialogToScreenPadding : GuiStyle.DialogToScreenPadding,
                0
            )
            .WithAlignment(IsRight(screenPos) ? EnumDialogArea.RightMiddle : EnumDialogArea.LeftMiddle);

        // The composer key includes the block position, so dialogs for different barrels get
        // distinct keys.
        SingleComposer =
            capi.Gui.CreateCompo("tanningbarrel" + BlockEntityPosition, dialogBounds)
            .AddShadedDialogBG(backgroundBounds)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .BeginChildElements(backgroundBounds)
            .AddInset(liquidBarBounds.ForkBoundingParent(2, 2, 2, 2))
            .AddDynamicCustomDraw(liquidBarBounds, DrawLiquidMeter, "liquidBar")
            .AddDynamicText(GetContentsText(), CairoFont.WhiteDetailText(), contentsBounds, "contentsText")
            .AddItemSlotGrid(Inventory, SendInventoryPacket, SlotsPerRow, slotIndices, slotBounds, "solidSlots")
            .AddDynamicText(
                sealStatus,
                CairoFont.WhiteDetailText(),
                ElementBounds.Fixed(120, sealRowY, 235, 35),
                "sealStatus"
            )
            .AddSmallButton(
                Lang.Get("tanningbarrel:seal"),
                OnSealClick,
                ElementBounds.Fixed(20, sealRowY, 90, 28),
                EnumButtonStyle.Normal
            )
            .EndChildElements()
            .Compose();
    }

    /// <summary>
    /// Forwards slot grid interaction packets to the block entity at this dialog's position.
    /// </summary>
    private void SendInventoryPacket(object packet)
    {
        capi.Network.SendBlockEntityPacket(
            BlockEntityPosition.X,
            BlockEntityPosition.Y,
            BlockEntityPosition.Z,
            packet
        );
    }

    private bool OnSealClick()
    {
        // Clicks while a request is outstanding are ignored.
        if (sealRequestPending)
        {
            return true;
        }

        sealRequestPending = true;
        // The status changes locally before the request is sent, so the player sees it without
        // waiting for a reply.
        sealStatus = Lang.Get("tanningbarrel:seal-checking");
        SingleComposer
            ?.GetDynamicText("sealStatus")
            ?.SetNewText(sealStatus, false, true, false);
        capi.Network.SendBlockEntityPacket(BlockEntityPosition, TanningBarrelPacketIds.SealRequest);
        return true;
    }

    /// <summary>
    /// Clears the pending flag so the button works again, and shows the rejection text.
    /// </summary>
    public void OnSealRejected()
    {
        sealRequestPending = false;
        sealStatus = Lang.Get("tanningbarrel:seal-rejected");
        SingleComposer
            ?.GetDynamicText("sealStatus")
            ?.SetNewText(sealStatus, false, true, false);
    }

    private void OnTitleBarClose() => TryClose();

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // Claims a screen position shared with other small block dialogs before building, because
        // SetupDialog reads screenPos.
        screenPos = GetFreePos("smallblockgui");
        OccupyPos("smallblockgui", screenPos);
        SetupDialog();
    }

    public override void OnRenderGUI(float deltaTime)
    {
        if (IsOpened() && SingleComposer is not null)
        {
            // Recounted every frame, so filling the last slot of the shown rows adds a row
            // straight away.
            int newRows = CalculateVisibleRows();
            if (newRows != displayedRows)
            {
                // The old composer is disposed before SetupDialog assigns a new SingleComposer.
                SingleComposer.Dispose();
                SetupDialog();
            }
        }

        base.OnRenderGUI(deltaTime);
    }

    /// <summary>
    /// Shows days only when the hours exceed one day. With 24 hours per day, 36 hours shows as 1.5
    /// days and exactly 24 shows as 24 hours. A non-positive day length always gives hours.
    /// </summary>
    private string FormatSealingDuration(double hours)
    {
        double hoursPerDay = capi.World.Calendar.HoursPerDay;
        return hoursPerDay > 0 && hours > hoursPerDay
            ? Lang.Get("tanningbarrel:duration-days", (hours / hoursPerDay).ToString("0.#"))
            : Lang.Get("tanningbarrel:duration-hours", hours.ToString("0.#"));
    }

    /// <summary>
    /// Builds the summary as a liquid line, then solids grouped by name, then a prediction. It
    /// tries a single matching recipe first, then a batch plan across recipes, and otherwise adds a
    /// no-match line.
    /// </summary>
    private string GetContentsText()
    {
        StringBuilder sb = new();

        sb.AppendLine(Lang.Get("tanningbarrel:contents"));

        ItemSlot liquidSlot = Inventory[TanningBarrelConstants.LiquidSlotIndex];
        if (liquidSlot.Empty)
        {
            // An empty liquid slot still shows the 150 capacity.
            sb.AppendLine(Lang.Get("tanningbarrel:contents-liquid-empty", TanningBarrelConstants.LiquidCapacityLitres));
        }
        else
        {
            ItemStack liquidStack = liquidSlot.Itemstack;
            WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(liquidStack);
            // Litres are zero when the stack has no containable props.
            double litres = props is null ? 0 : liquidStack.StackSize / props.ItemsPerLitre;
            sb.AppendLine(
                "  "
                    + Lang.Get(
                        "tanningbarrel:contents-liquid-capacity",
                        litres.ToString("0.##"),
                        TanningBarrelConstants.LiquidCapacityLitres,
                        liquidStack.GetName()
                    )
            );
        }

        // Holds all 16 slots, empty ones included, for the recipe finder and the batch planner.
        ItemSlot[] solidSlots = new ItemSlot[TanningBarrelConstants.SolidSlotCount];
        bool hasSolids = false;
        Dictionary<string, int> quantitiesByName = new();

        for (int i = 0; i < TanningBarrelConstants.SolidSlotCount; i++)
        {
            solidSlots[i] = Inventory[i];
            if (Inventory[i].Empty)
            {
                continue;
            }

            hasSolids = true;
            ItemStack stack = Inventory[i].Itemstack;
            string name = stack.GetName();
            // Stacks with the same display name are summed; for example, 3 and 5 in two slots show
            // as 8.
            quantitiesByName.TryGetValue(name, out int alreadyCounted);
            quantitiesByName[name] = alreadyCounted + stack.StackSize;
        }

        foreach (KeyValuePair<string, int> entry in quantitiesByName)
        {
            sb.AppendLine("  " + Lang.Get("tanningbarrel:contents-item-quantity", entry.Value, entry.Key));
        }

        // No prediction is shown unless both solids and liquid are present.
        if (!hasSolids || liquidSlot.Empty)
        {
            return sb.ToString();
        }

        List<BarrelRecipe> recipes = capi.GetBarrelRecipes();

        if (
            TanningSolutionRecipeFinder.TryFind(
                capi,
                recipes,
                solidSlots,
                liquidSlot,
                out BarrelRecipe matchingRecipe,
                out int expectedOutputQty
            )
            && matchingRecipe?.Output?.ResolvedItemStack is not null
        )
        {
            ItemStack outputStack = matchingRecipe.Output.ResolvedItemStack;
            WaterTightContainableProps outputProps = BlockLiquidContainerBase.GetContainableProps(outputStack);
            // Liquid outputs convert the item count to litres, so 200 items at 100 per litre shows
            // as 2, while solid outputs show the raw count.
            double outputAmount = outputProps is null ? expectedOutputQty : (double)expectedOutputQty / outputProps.ItemsPerLitre;
            string outputUnit =
                outputProps is null
                    ? Lang.Get("tanningbarrel:output-unit-solid")
                    : Lang.Get("tanningbarrel:output-unit-liquid");

            sb.AppendLine();
            // A recipe with zero SealHours is shown as immediate, with no duration.
            if (matchingRecipe.SealHours != 0)
            {
                sb.AppendLine(
                    Lang.Get(
                        "tanningbarrel:output-timed",
                        outputAmount.ToString("0.##"),
                        outputUnit,
                        outputStack.GetName(),
                        FormatSealingDuration(matchingRecipe.SealHours)
                    )
                );
            }
            else
            {
                sb.AppendLine(
                    Lang.Get(
                        "tanningbarrel:output-immediate",
                        outputAmount.ToString("0.##"),
                        outputUnit,
                        outputStack.GetName()
                    )
                );
            }

            return sb.ToString();
        }

        if (
            TanningBatchPlanner.TryBuildBatch(
                recipes,
                solidSlots,
                liquidSlot,
                out TanningBatchPlan batch
            )
            && batch is not null
        )
        {
            // Batch outputs are summed by display name, and entries without a resolved output
            // stack are skipped.
            Dictionary<string, int> outputs = new();
            foreach (TanningBatchEntry entry in batch.Entries)
            {
                ItemStack entryOutput = entry.Recipe.Output?.ResolvedItemStack;
                if (entryOutput is null)
                {
                    continue;
                }

                string name = entryOutput.GetName();
                outputs.TryGetValue(name, out int current);
                outputs[name] = current + entry.OutputCount;
            }

            sb.AppendLine();
            sb.AppendLine(Lang.Get("tanningbarrel:output-batch-heading"));
            foreach (KeyValuePair<string, int> entry in outputs)
            {
                sb.AppendLine(Lang.Get("tanningbarrel:contents-item-quantity", entry.Value, entry.Key));
            }

            // The single duration line comes from the batch plan's SealHours.
            sb.AppendLine(Lang.Get("tanningbarrel:output-batch-duration", FormatSealingDuration(batch.SealHours)));
            return sb.ToString();
        }

        sb.AppendLine();
        sb.AppendLine(Lang.Get("tanningbarrel:no-matching-recipe"));
        return sb.ToString();
    }

    /// <summary>
    /// Refreshes only the meter and summary and leaves the slot grid as built; it returns early if
    /// the dialog has not been composed.
    /// </summary>
    public void UpdateContents()
    {
        if (SingleComposer is null)
        {
            return;
        }

        SingleComposer.GetCustomDraw("liquidBar")?.Redraw();
        SingleComposer.GetDynamicText("contentsText")?.SetNewText(GetContentsText(), false, false, false);
    }

    public override void OnGuiClosed()
    {
        // The slot grid is told the dialog closed before base closing, and then the screen
        // position claimed on open is released.
        SingleComposer?.GetSlotGrid("solidSlots")?.OnGuiClosed(capi);

        base.OnGuiClosed();
        FreePos("smallblockgui", screenPos);
    }
}
