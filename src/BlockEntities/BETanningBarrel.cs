/*
 * Stores up to 16 stacks of tanning solids and one liquid stack, syncs them between client and
 * server, and turns them into products either instantly or after a sealed wait. On the server,
 * every slot change tries an instant recipe (SealHours 0). TrySeal validates a timed recipe or a
 * batch plan, swaps in the sealed block and records the start time. A 3-second tick then completes
 * the work once enough calendar hours pass, and FinishProcessing reopens the barrel. On the
 * client, slot changes and state loads invalidate the cached liquid-surface mesh, which
 * OnTesselation rebuilds from the fill level.
 */
using tanningbarrel.Gui;
using tanningbarrel.Inventory;
using tanningbarrel.Processing;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace tanningbarrel.BlockEntities;

public class BETanningBarrel : BlockEntityLiquidContainer
{
    private static readonly SoundAttributes BarrelOpenSound = new(AssetLocation.Create("sounds/block/barrelopen", "game"), true);
    private static readonly SoundAttributes BarrelCloseSound = new(AssetLocation.Create("sounds/block/barrelclose", "game"), true);

    public bool Sealed { get; private set; }
    public double SealedSinceTotalHours { get; private set; }
    public double ProcessingDurationHours { get; private set; }
    public string ProcessingRecipeCode { get; private set; } = "";
    public override string InventoryClassName => "tanningbarrel";
    /// <summary>
    /// Set while an instant recipe runs, because completing it modifies slots and re-enters
    /// OnInventorySlotModified; the flag stops that nested call from starting another recipe.
    /// </summary>
    private bool applyingRecipe;
    /// <summary>
    /// Set during FromTreeAttributes so slot events raised while state is restored neither rebuild
    /// the mesh nor run recipes.
    /// </summary>
    private bool restoringState;
    private GuiDialogTanningBarrel? invDialog;
    private MeshData? liquidSurfaceMesh;

    public BETanningBarrel()
    {
        // Seventeen slots: indexes 0–15 accept only allowed tanning solids, and index 16 is the
        // liquid slot capped at 150 litres.
        inventory = new InventoryGeneric(
            17,
            null,
            null,
            (int id, InventoryGeneric self) =>
                id == TanningBarrelConstants.LiquidSlotIndex
                    ? new ItemSlotLiquidOnly(self, TanningBarrelConstants.LiquidCapacityLitres)
                    : new ItemSlotTanning(self, stack => IsAllowedTanningSolid(stack)));
        inventory.SlotModified += OnInventorySlotModified;
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        if (api.Side == EnumAppSide.Server)
        {
            RegisterGameTickListener(OnProcessingTick, 3000);
        }
    }

    /// <summary>
    /// Client only, and ignored while sealed; a second click closes an open dialog instead of
    /// stacking another one.
    /// </summary>
    public void OnPlayerRightClick(IPlayer byPlayer)
    {
        if (Sealed || Api is not ICoreClientAPI capi) return;
        if (invDialog is not null) { invDialog.TryClose(); return; }
        var dialog = new GuiDialogTanningBarrel(
            Lang.Get("tanningbarrel:block-tanningbarrel"),
            Inventory,
            Pos,
            capi)
        {
            OpenSound = BarrelOpenSound,
            CloseSound = BarrelCloseSound
        };
        invDialog = dialog;
        // Clearing the field on close lets the next click open a fresh dialog.
        dialog.OnClosed += () => invDialog = null;
        if (dialog.TryOpen())
        {
            // The inventory-open packet and the custom OpenInventory packet are only sent when the
            // dialog actually opened, so the server and the UI stay in step.
            capi.Network.SendPacketClient(Inventory.Open(byPlayer));
            capi.Network.SendBlockEntityPacket(Pos, TanningBarrelPacketIds.OpenInventory);
        }
        else { invDialog = null; dialog.Dispose(); }
    }

    private void OnInventorySlotModified(int slotId)
    {
        invDialog?.UpdateContents();
        // Dropping the cached mesh forces OnTesselation to rebuild the liquid surface at the new
        // level.
        if (Api?.Side == EnumAppSide.Client && !restoringState) { liquidSurfaceMesh = null; MarkDirty(true); }
        if (restoringState || Api?.Side != EnumAppSide.Server) return;
        MarkDirty(true);
        if (Sealed || applyingRecipe) return;
        var solids = GetSolidSlots();
        var liquid = inventory[TanningBarrelConstants.LiquidSlotIndex];
        // Only recipes with SealHours 0 are applied here; timed recipes wait for TrySeal.
        if (!TanningSolutionRecipeFinder.TryFind(Api, Api.GetBarrelRecipes(), solids, liquid, out var recipe, out _, null)
            || recipe is null || recipe.SealHours != 0 || string.IsNullOrEmpty(recipe.Code)) return;
        applyingRecipe = true;
        try
        {
            if (TanningSolutionExecutor.TryComplete(Api, Api.GetBarrelRecipes(), solids, liquid, TanningBarrelConstants.LiquidCapacityLitres, recipe.Code, recipe.SealHours))
                MarkDirty(true);
        }
        finally { applyingRecipe = false; }
    }

    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        base.OnReceivedClientPacket(player, packetid, data);
        if (Api?.Side != EnumAppSide.Server || player is not IServerPlayer serverPlayer) return;
        // IDs below 1000 are standard inventory packets; while sealed or without use permission
        // they are rolled back so the client's view snaps back to the server state.
        if (packetid < TanningBarrelPacketIds.InventoryPacketBoundary)
        {
            if (Sealed || !CanPlayerUseBarrel(player))
                Inventory.InvNetworkUtil.SendInventoryRollback(serverPlayer, packetid, data);
            else
            {
                Inventory.InvNetworkUtil.HandleClientPacket(player, packetid, data);
                // Marks the chunk modified so the changed inventory is saved.
                Api.World.BlockAccessor.GetChunkAtBlockPos(Pos)?.MarkModified();
            }
            return;
        }
        if (packetid == TanningBarrelPacketIds.OpenInventory)
        {
            if (!Sealed && CanPlayerUseBarrel(player)) player.InventoryManager?.OpenInventory(Inventory);
            return;
        }
        if (packetid == TanningBarrelPacketIds.CloseInventory) { player.InventoryManager?.CloseInventory(Inventory); return; }
        // Answers every seal request with SealAccepted or SealRejected, so the client dialog
        // always gets a reply.
        if (packetid == TanningBarrelPacketIds.SealRequest)
        {
            if (TrySeal(player))
            { player.InventoryManager?.CloseInventory(Inventory); ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(serverPlayer, Pos, TanningBarrelPacketIds.SealAccepted); }
            else ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(serverPlayer, Pos, TanningBarrelPacketIds.SealRejected);
        }
    }

    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        base.OnReceivedServerPacket(packetid, data);
        if (Api?.Side != EnumAppSide.Client) return;
        if (packetid == TanningBarrelPacketIds.SealRejected) invDialog?.OnSealRejected();
        else if (packetid == TanningBarrelPacketIds.SealAccepted) invDialog?.TryClose();
    }

    /// <summary>
    /// These four keys persist the sealed state; FromTreeAttributes reads the same names back, so
    /// both methods must change together.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("tbSealed", Sealed);
        tree.SetDouble("tbSealedSinceTotalHours", SealedSinceTotalHours);
        tree.SetString("tbSealedRecipeCode", ProcessingRecipeCode);
        tree.SetDouble("tbSealedRequiredHours", ProcessingDurationHours);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        restoringState = true;
        try
        {
            base.FromTreeAttributes(tree, worldForResolving);
            if (Api?.Side == EnumAppSide.Client) invDialog?.UpdateContents();
            Sealed = tree.GetBool("tbSealed");
            SealedSinceTotalHours = tree.GetDouble("tbSealedSinceTotalHours");
            ProcessingRecipeCode = tree.GetString("tbSealedRecipeCode", "");
            ProcessingDurationHours = tree.GetDouble("tbSealedRequiredHours");
            if (Api?.Side == EnumAppSide.Client) { liquidSurfaceMesh = null; MarkDirty(true); }
            // A dialog left open when a sealed state arrives is closed, because a sealed barrel is
            // not usable.
            if (Api?.Side == EnumAppSide.Client && Sealed) invDialog?.TryClose();
        }
        finally { restoringState = false; }
    }

    /// <summary>
    /// Always false on the client, so permission checks only pass on the server.
    /// </summary>
    private bool CanPlayerUseBarrel(IPlayer player) => Api?.Side == EnumAppSide.Server
        && new BlockEntity.CachedAccessPerms(Api.World, Pos, player).IsInteractingPlayerAllowedTo(EnumBlockAccessFlags.Use, true, "tanningbarrel");

    /// <summary>
    /// Tries a single timed solution recipe first and falls back to a batch plan; either path swaps
    /// in the sealed block before any state is recorded, so a failed swap leaves the barrel
    /// unsealed.
    /// </summary>
    public bool TrySeal(IPlayer byPlayer)
    {
        if (Api?.Side != EnumAppSide.Server || Sealed || byPlayer is null || !CanPlayerUseBarrel(byPlayer)) return false;
        var solids = GetSolidSlots();
        var liquid = inventory[TanningBarrelConstants.LiquidSlotIndex];
        if (TanningSolutionRecipeFinder.TryFind(Api, Api.GetBarrelRecipes(), solids, liquid, out var recipe, out var outputUnits, byPlayer)
            && recipe is not null && recipe.SealHours > 0 && TanningRecipeClassifier.IsTimedSolutionRecipe(recipe.Code))
        {
            var outputStack = recipe.Output?.ResolvedItemStack;
            var props = outputStack is null ? null : BlockLiquidContainerBase.GetContainableProps(outputStack);
            // Rejects the seal when the output's liquid-container props are unusable or when the
            // output units divided by the output's items per litre exceeds the 150-litre capacity.
            if (props is null || props.ItemsPerLitre <= 0 || outputUnits / props.ItemsPerLitre > TanningBarrelConstants.LiquidCapacityLitres)
                return false;
            if (!TryExchangeVisual(true)) return false;
            ProcessingRecipeCode = recipe.Code;
            ProcessingDurationHours = recipe.SealHours;
            SealedSinceTotalHours = Api.World.Calendar.TotalHours;
            Sealed = true;
            MarkDirty(true);
            return true;
        }
        if (!TanningBatchPlanner.TryBuildBatch(Api.GetBarrelRecipes(), solids, liquid, out var plan) || plan is null || plan.Entries.Count == 0)
            return false;
        // The first entry's code becomes the stored recipe code, which OnProcessingTick later
        // compares against a rebuilt plan.
        var code = plan.Entries[0].Recipe.Code;
        if (string.IsNullOrEmpty(code)) return false;
        // Check every entry against its item budget on cloned stacks,
        // so nothing is consumed before the barrel is sealed.
        var probeMainCount = 0;
        // Each entry's input count goes through TanningRecipeMath to get the liquid budget;
        // Matches must then report exactly the planned OutputCount, or the whole seal fails.
        for (var i = 0; i < plan.Entries.Count; i++)
        {
            var entry = plan.Entries[i];
            if (!TanningRecipeMath.TryCalculate(entry.Recipe, entry.InputCount, out var budget, out _, out _))
                return false;
            var probeIngredient = new ItemSlot(inventory) { Itemstack = solids[entry.SlotIndex].Itemstack.Clone() };
            var probeOutput = new ItemSlot(inventory) { Itemstack = liquid.Itemstack.Clone() };
            probeOutput.Itemstack.StackSize = budget;
            if (!entry.Recipe.Matches(byPlayer, new[] { probeIngredient, probeOutput }, out probeMainCount) || probeMainCount != entry.OutputCount)
                return false;
        }
        if (!TryExchangeVisual(true)) return false;
        ProcessingRecipeCode = code;
        ProcessingDurationHours = plan.SealHours;
        SealedSinceTotalHours = Api.World.Calendar.TotalHours;
        Sealed = true;
        MarkDirty(true);
        return true;
    }

    /// <summary>
    /// Runs every 3000 ms on the server. Example: sealed at hour 100 for 24 hours, nothing happens
    /// at 123.9, and completion is attempted from hour 124 on.
    /// </summary>
    private void OnProcessingTick(float dt)
    {
        if (Api?.Side != EnumAppSide.Server || !Sealed) return;
        if (Api.World.Calendar.TotalHours - SealedSinceTotalHours < ProcessingDurationHours) return;
        if (TanningRecipeClassifier.IsTimedSolutionRecipe(ProcessingRecipeCode))
        {
            // If completion fails the barrel stays sealed and is retried on the next tick.
            if (TanningSolutionExecutor.TryComplete(Api, Api.GetBarrelRecipes(), GetSolidSlots(), inventory[TanningBarrelConstants.LiquidSlotIndex], TanningBarrelConstants.LiquidCapacityLitres, ProcessingRecipeCode, ProcessingDurationHours))
                FinishProcessing();
            return;
        }
        var solids = GetSolidSlots();
        var liquid = inventory[TanningBarrelConstants.LiquidSlotIndex];
        if (!TanningBatchPlanner.TryBuildBatch(Api.GetBarrelRecipes(), solids, liquid, out var plan) || plan is null || plan.Entries.Count == 0)
            return;
        // The rebuilt plan must still name the same recipe and duration that were stored when
        // sealing; otherwise the barrel stays sealed and nothing is consumed.
        if (plan.Entries[0].Recipe.Code != ProcessingRecipeCode || plan.SealHours != ProcessingDurationHours) return;
        if (!TanningBatchExecutor.TryCompleteBatch(Api, Api.GetBarrelRecipes(), solids, liquid)) return;
        FinishProcessing();
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        if (Api is ICoreClientAPI && !Sealed)
        {
            liquidSurfaceMesh ??= GenerateLiquidSurfaceMesh();
            if (liquidSurfaceMesh is not null) mesher.AddMeshData(liquidSurfaceMesh);
        }
        // Returning false keeps the block's default mesh; the liquid surface is added on top.
        return false;
    }

    /// <summary>
    /// Returns null when there is nothing to draw: sealed, empty, liquid without texture or usable
    /// props, or a missing shape asset.
    /// </summary>
    private MeshData? GenerateLiquidSurfaceMesh()
    {
        if (Api is not ICoreClientAPI capi || Sealed || inventory[TanningBarrelConstants.LiquidSlotIndex].Empty) return null;
        var stack = inventory[TanningBarrelConstants.LiquidSlotIndex].Itemstack;
        var props = BlockLiquidContainerBase.GetContainableProps(stack);
        if (props?.Texture is null || props.ItemsPerLitre <= 0) return null;
        // Fill fraction is litres held divided by the 150-litre capacity, clamped to 0–1; 75
        // litres gives 0.5.
        var level = Math.Clamp(stack.StackSize / props.ItemsPerLitre / TanningBarrelConstants.LiquidCapacityLitres, 0, 1);
        if (level <= 0) return null;
        var shape = Shape.TryGet(capi, AssetLocation.Create("tanningbarrel:shapes/block/tanningbarrel-liquid-surface.json", "game"));
        if (shape is null) { Api.Logger.Warning("TanningBarrel: Liquid surface shape missing"); return null; }
        ITexPositionSource tex = new ContainerTextureSource(capi, stack, props.Texture);
        capi.Tesselator.TesselateShape("tanningbarrel-liquid", shape, out var mesh, tex, new Vec3f(Block.Shape.rotateX, Block.Shape.rotateY, Block.Shape.rotateZ), props.GlowLevel);
        // Custom vertex data is sized from FlagsCount, one int and two floats per vertex, filled
        // for the liquid render pass.
        mesh.CustomInts = new CustomMeshDataPartInt(mesh.FlagsCount);
        for (var i = 0; i < mesh.FlagsCount; i++) mesh.CustomInts.Values[i] = 0x30000000;
        mesh.CustomInts.Count = mesh.FlagsCount;
        mesh.CustomFloats = new CustomMeshDataPartFloat(mesh.FlagsCount * 2) { Count = mesh.FlagsCount * 2 };
        // The surface rises across 13/16 of a block; at level 0.5 it is lifted 13/32 block.
        mesh.Translate(0, level * (13f / 16f), 0);
        return mesh;
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        invDialog?.Dispose();
        invDialog = null;
    }

    public override void OnBlockBroken(IPlayer? byPlayer = null)
    {
        if (Api?.Side == EnumAppSide.Server)
        {
            // A sealed barrel discards everything; an open one only loses its liquid, and its
            // solids are left for base.OnBlockBroken.
            if (Sealed) inventory.DiscardAll();
            else
            {
                var liquidSlot = inventory[TanningBarrelConstants.LiquidSlotIndex];
                if (!liquidSlot.Empty) { liquidSlot.Itemstack = null; liquidSlot.MarkDirty(); }
            }
        }
        base.OnBlockBroken(byPlayer);
        invDialog?.TryClose();
        invDialog = null;
    }

    /// <summary>
    /// Requires the current block code to start with the shared prefix, which also matches sealed
    /// variants, and keeps wood, metal and side. For example, wood W, metal M and side north become
    /// tanningbarrel-world-material-sealed-W-M-north when sealing. Returns false and logs an error
    /// when the code, variants or target block are invalid.
    /// </summary>
    private bool TryExchangeVisual(bool sealedState)
    {
        if (Api?.Side != EnumAppSide.Server) return false;
        var block = Api.World.BlockAccessor.GetBlock(Pos);
        var code = block.Code.Path;
        if (!code.StartsWith("tanningbarrel-world-material-", StringComparison.Ordinal))
        {
            Api.Logger.Error("TanningBarrel: Unexpected block code {0}", code);
            return false;
        }
        var wood = block.Variant["wood"];
        var metal = block.Variant["metal"];
        var side = block.Variant["side"];
        if (string.IsNullOrEmpty(wood) || string.IsNullOrEmpty(metal) || side is not ("north" or "east" or "south" or "west"))
        {
            Api.Logger.Error("TanningBarrel: Invalid material or orientation in {0}", code);
            return false;
        }
        var targetCode = sealedState
            ? $"tanningbarrel-world-material-sealed-{wood}-{metal}-{side}"
            : $"tanningbarrel-world-material-{wood}-{metal}-{side}";
        var targetAsset = new AssetLocation("tanningbarrel", targetCode);
        var target = Api.World.GetBlock(targetAsset);
        if (target is null || target.BlockId == 0)
        {
            Api.Logger.Error("TanningBarrel: Missing visual block {0}", targetAsset);
            return false;
        }
        // Only exchanges when the block differs, so repeating a call is harmless.
        if (Api.World.BlockAccessor.GetBlock(Pos).BlockId != target.BlockId)
            Api.World.BlockAccessor.ExchangeBlock(target.BlockId, Pos);
        return true;
    }

    private void FinishProcessing()
    {
        // The result is ignored, so processing state is cleared even if the open block cannot be
        // restored.
        TryExchangeVisual(false);
        Sealed = false;
        SealedSinceTotalHours = 0;
        ProcessingRecipeCode = "";
        ProcessingDurationHours = 0;
        MarkDirty(true);
    }

    /// <summary>
    /// A stack is allowed if some enabled tanning recipe either uses it as a non-liquid ingredient
    /// (Litres below 0) or produces it as a non-liquid output. Returns false before Initialize,
    /// when Api is still null.
    /// </summary>
    private bool IsAllowedTanningSolid(ItemStack? stack)
    {
        if (Api is null) return false;
        foreach (var recipe in Api.GetBarrelRecipes())
        {
            if (!recipe.Enabled || !TanningRecipeClassifier.IsTanningRecipe(recipe.Code)) continue;
            if (recipe.Ingredients is not null)
                foreach (var ingredient in recipe.Ingredients)
                    if (ingredient.Litres < 0 && ingredient.SatisfiesAsIngredient(stack, false) && stack.Collectible.MatchesForCrafting(stack, recipe, ingredient))
                        return true;
            var output = recipe.Output?.ResolvedItemStack;
            if (output is not null && BlockLiquidContainerBase.GetContainableProps(output) is null && output.Collectible.Code.Equals(stack?.Collectible.Code))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the inventory's own first 16 slots, so recipe code working on this array changes the
    /// barrel's contents directly.
    /// </summary>
    private ItemSlot[] GetSolidSlots()
    {
        var slots = new ItemSlot[TanningBarrelConstants.SolidSlotCount];
        for (var i = 0; i < TanningBarrelConstants.SolidSlotCount; i++) slots[i] = inventory[i];
        return slots;
    }
}
