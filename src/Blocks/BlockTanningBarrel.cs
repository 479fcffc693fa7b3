/*
 * Defines a barrel block for leather tanning whose held variants are named by wood and metal and
 * which places a separate oriented world block. On the client it swaps two textures for ones that
 * match its wood. While a barrel is sealed, it blocks liquid transfer, use and breaking. When
 * broken it drops its material variant. The block entity at the position provides the sealed
 * state, the inventory slots and the tanning timing, which this class reads for interaction and
 * for the info text. On the client it rewrites the handbook page of one chosen variant so that its
 * crafting recipes appear in a single slideshow and its "stored in" section lists only the tanning
 * liquids.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using tanningbarrel.BlockEntities;
using tanningbarrel.Processing;

namespace tanningbarrel.Blocks;

public class BlockTanningBarrel : BlockLiquidContainerBase, ICustomHandbookPageContent, IHandBookPageCodeProvider
{
    /// <summary>
    /// The only variant listed in the handbook and the page that every other variant's stacks
    /// redirect to.
    /// </summary>
    private const string HandbookRepresentative = "tanningbarrel-material-maple-tinbronze";
    /// <summary>
    /// The wood name is appended directly to this path prefix to form the end-grain texture path.
    /// </summary>
    private const string EndGrainDirectory = "block/wood/cabinet/1block/wood/top/wood-top2/";
    /// <summary>
    /// Looks in the base game domain first and otherwise in any domain that has the exact PNG. It
    /// returns the path without "textures/" and ".png", or null if no domain has it.
    /// </summary>
    private static AssetLocation ResolveTexture(ICoreAPI api, string relativePath)
    {
        string texturePath = "textures/" + relativePath + ".png";

        if (api.Assets.TryGet(new AssetLocation("game", texturePath), false) != null)
        {
            return new AssetLocation("game", relativePath);
        }

        AssetLocation moddedAsset = null;

        foreach (AssetLocation location in api.Assets.GetLocations(texturePath, null))
        {
            // GetLocations matches by path prefix, so any longer path that only starts with the
            // probed one is skipped.
            if (location.Path != texturePath)
            {
                continue;
            }

            // When several mod domains supply the same texture, the ordinally smallest domain
            // wins, so the choice does not depend on enumeration order.
            if (moddedAsset == null || string.CompareOrdinal(location.Domain, moddedAsset.Domain) < 0)
            {
                moddedAsset = location;
            }
        }

        return moddedAsset == null ? null : new AssetLocation(moddedAsset.Domain, relativePath);
    }

    /// <summary>
    /// Only the keys "maple1" (plank) and "maple" (end grain) are replaced, and the key order is
    /// kept. A null replacement leaves its entry unchanged. If nothing differs, the original
    /// dictionary instance is returned as is.
    /// </summary>
    private static IDictionary<string, CompositeTexture> ApplyWoodTextures(IDictionary<string, CompositeTexture> existing, AssetLocation plank, AssetLocation endGrain)
    {
        TextureDictionary replaced = new TextureDictionary(existing.Count);
        bool changed = false;

        foreach (KeyValuePair<string, CompositeTexture> entry in existing)
        {
            AssetLocation replacement = entry.Key switch
            {
                "maple1" => plank,
                "maple" => endGrain,
                _ => null
            };

            // Reusing the existing entry when the base already matches lets the unchanged
            // dictionary be returned.
            if (replacement != null && !replacement.Equals(entry.Value.Base))
            {
                replaced.Add(entry.Key, new CompositeTexture(replacement));
                changed = true;
            }
            else
            {
                replaced.Add(entry.Key, entry.Value);
            }
        }

        return changed ? replaced : existing;
    }

    /// <summary>
    /// The texture dictionaries are rewritten before the base call, so the base collects the
    /// wood-specific textures and not the maple defaults.
    /// </summary>
    public override void OnCollectTextures(ICoreAPI api, ITextureLocationDictionary textureDict)
    {
        if (api.Side == EnumAppSide.Client)
        {
            string wood = Variant["wood"];

            if (!string.IsNullOrEmpty(wood))
            {
                // Aged woods use their own folders, and every other wood follows the plain
                // pattern. For example, "oak" gives "block/wood/planks/oak1" and "veryaged" gives
                // "block/wood/planks/aged/veryaged1".
                string plankPath =
                    wood == "aged" ? "block/wood/planks/aged/aged1" :
                    wood == "veryaged" ? "block/wood/planks/aged/veryaged1" :
                    wood == "agedebony" ? "block/wood/planks/aged/ebony1" :
                    $"block/wood/planks/{wood}1";

                AssetLocation texturePlank = ResolveTexture(api, plankPath);
                AssetLocation textureEndGrain = ResolveTexture(api, EndGrainDirectory + wood);

                // These flags are taken before the fallbacks are applied, so the log can tell a
                // resolved texture from a substituted one.
                bool plankFallback = texturePlank == null;
                bool endGrainFallback = textureEndGrain == null;

                // Provide neutral fallbacks
                texturePlank ??= ResolveTexture(api, "block/wood/planks/ebony1");
                textureEndGrain ??= ResolveTexture(api, EndGrainDirectory + "ebony");

                // Logging only from the tinbronze variant gives one line per wood instead of one
                // per metal variant.
                if (Code.Path == $"tanningbarrel-material-{wood}-tinbronze")
                {
                    api.Logger.Notification(
                        "TanningBarrel: Wood '{0}' - Plank: {1}{2}; End grain: {3}{4}",
                        wood,
                        texturePlank?.ToString() ?? "UNRESOLVED",
                        plankFallback ? " (fallback)" : "",
                        textureEndGrain?.ToString() ?? "UNRESOLVED",
                        endGrainFallback ? " (fallback)" : ""
                    );
                }

                if (Textures != null)
                {
                    Textures = ApplyWoodTextures(Textures, texturePlank, textureEndGrain);
                }

                if (TexturesInventory != null)
                {
                    TexturesInventory = ApplyWoodTextures(TexturesInventory, texturePlank, textureEndGrain);
                }
            }
        }

        base.OnCollectTextures(api, textureDict);
    }

    /// <summary>
    /// Every variant shows the same name, whatever its wood or metal.
    /// </summary>
    public override string GetHeldItemName(ItemStack itemStack)
    {
        return Lang.Get("tanningbarrel:block-tanningbarrel");
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        return Lang.Get("tanningbarrel:block-tanningbarrel");
    }

    /// <summary>
    /// Hiding the non-representative variants leaves a single handbook entry for all the barrels.
    /// </summary>
    public override List<ItemStack> GetHandBookStacks(ICoreClientAPI capi)
    {
        if (Code.Path != HandbookRepresentative)
        {
            return [];
        }

        return base.GetHandBookStacks(capi);
    }

    /// <summary>
    /// If the representative block is not registered (null or id 0), the stack's own page code is
    /// used instead.
    /// </summary>
    public string HandbookPageCodeForStack(IWorldAccessor world, ItemStack stack)
    {
        Block representative = world.GetBlock(new AssetLocation("tanningbarrel", HandbookRepresentative));

        if (representative == null || representative.BlockId == 0)
        {
            return GuiHandbookItemStackPage.PageCodeForStack(stack);
        }

        return GuiHandbookItemStackPage.PageCodeForStack(new ItemStack(representative));
    }

    /// <summary>
    /// A barrel held in hand cannot take or give liquid.
    /// </summary>
    public override bool AllowHeldLiquidTransfer => false;

    /// <summary>
    /// Slot 16 holds the liquid. The info text lists slots 0 to 15 as item contents.
    /// </summary>
    public override int GetContainerSlotId(BlockPos pos) => TanningBarrelConstants.LiquidSlotIndex;

    public override int GetContainerSlotId(ItemStack containerStack) => TanningBarrelConstants.LiquidSlotIndex;

    /// <summary>
    /// Held material variants never place themselves. They place the matching world block for the
    /// player's facing; for example, oak and tinbronze facing north give
    /// "tanningbarrel-world-material-oak-tinbronze-north". Codes without the material prefix use
    /// the default placement.
    /// </summary>
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer,
        ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        if (!Code.Path.StartsWith("tanningbarrel-material-", StringComparison.Ordinal))
        {
            return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        }

        if (blockSel == null)
        {
            // "ignore" fails the placement when there is no block selection.
            failureCode = "ignore";
            return false;
        }

        // Only the first suggested horizontal facing is used, and it picks the world block.
        BlockFacing orientation = SuggestedHVOrientation(byPlayer, blockSel)[0];

        string wood = Variant["wood"];
        string metal = Variant["metal"];

        if (string.IsNullOrEmpty(wood) || string.IsNullOrEmpty(metal))
        {
            failureCode = "invalidmaterial";
            api.Logger.Error("TanningBarrel: Missing material variant on {0}", Code);
            return false;
        }

        string placeCode = $"tanningbarrel-world-material-{wood}-{metal}-{orientation.Code}";
        AssetLocation placeAsset = new AssetLocation("tanningbarrel", placeCode);
        Block placeBlock = world.GetBlock(placeAsset);

        if (placeBlock == null || placeBlock.BlockId == 0)
        {
            failureCode = "missingblock";
            api.Logger.Error("TanningBarrel: Missing placement block {0}", placeAsset);
            return false;
        }

        // The claim is checked on the selected position, where the block is placed. The
        // placement itself is then handed to the world block with the original selection.
        if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
        {
            failureCode = "claimed";
            return false;
        }

        return placeBlock.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
    }

    /// <summary>
    /// Checks run in this order: a missing selection or a denied claim ends the interaction, a
    /// sealed barrel swallows it, and then the base liquid-container handling gets its turn. Only
    /// if the base did nothing and the player is not sneaking does the barrel's own right-click
    /// handler run.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel == null)
        {
            return false;
        }

        if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use))
        {
            return false;
        }

        BETanningBarrel barrel = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BETanningBarrel;

        if (barrel?.Sealed == true)
        {
            return true; // Prevent bucket/jug liquid transfers into the barrel while tanning
        }

        bool liquidHandled = base.OnBlockInteractStart(world, byPlayer, blockSel);

        if (!liquidHandled && !byPlayer.WorldData.EntityControls.ShiftKey && barrel != null)
        {
            barrel.OnPlayerRightClick(byPlayer);
            return true;
        }

        return liquidHandled;
    }

    /// <summary>
    /// Returns false for a null stack, before the API is set, or for anything that is not a
    /// containable liquid. Otherwise the liquid is accepted only if it is an ingredient or the
    /// output of an enabled barrel recipe classified as tanning.
    /// </summary>
    private bool IsAllowedTanningLiquid(ItemStack stack)
    {
        if (stack == null || api == null)
        {
            return false;
        }

        WaterTightContainableProps props = GetContainableProps(stack);

        if (props == null || !props.Containable)
        {
            return false;
        }

        foreach (BarrelRecipe recipe in ApiAdditions.GetBarrelRecipes(api))
        {
            if (!recipe.Enabled || !TanningRecipeClassifier.IsTanningRecipe(recipe.Code))
            {
                continue;
            }

            if (recipe.Ingredients != null)
            {
                foreach (BarrelRecipeIngredient ingredient in recipe.Ingredients)
                {
                    // Ingredients with negative Litres are skipped, so only ingredients measured
                    // in litres can make a liquid acceptable.
                    if (ingredient.Litres < 0)
                    {
                        continue;
                    }

                    if (ingredient.SatisfiesAsIngredient(stack, false) && stack.Collectible.MatchesForCrafting(stack, recipe, ingredient))
                    {
                        return true;
                    }
                }
            }

            ItemStack output = recipe.Output?.ResolvedItemStack;

            // The output of a tanning recipe also counts as allowed when it matches the stack's
            // class and code, even if it is not an ingredient of any tanning recipe.
            if (output != null && GetContainableProps(output) != null && output.Class == stack.Class && output.Collectible.Code.Equals(stack.Collectible.Code))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns 0, so nothing is transferred, when there is no tanning barrel entity at the
    /// position, when the barrel is sealed, or when the liquid is not a tanning liquid.
    /// </summary>
    public override int TryPutLiquid(BlockPos pos, ItemStack liquidStack, float desiredLitres)
    {
        BETanningBarrel barrel = api.World.BlockAccessor.GetBlockEntity(pos) as BETanningBarrel;

        if (barrel != null && !barrel.Sealed && IsAllowedTanningLiquid(liquidStack))
        {
            return base.TryPutLiquid(pos, liquidStack, desiredLitres);
        }

        return 0;
    }

    /// <summary>
    /// The breaking sequence is written out here instead of using the base one, so the material
    /// variant is dropped rather than the placed block. On a sealed barrel the method returns
    /// early, so the block is not removed.
    /// </summary>
    public override void OnBlockBroken(
        IWorldAccessor world,
        BlockPos pos,
        IPlayer byPlayer,
        float dropQuantityMultiplier = 1)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BETanningBarrel barrel && barrel.Sealed)
        {
            return; // Don't allow breaking while sealed
        }

        bool preventDefault = false;

        // A behavior answering PreventSubsequent ends the whole break at once. PreventDefault lets
        // the remaining behaviors run but then skips the drop and the removal.
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;

            behavior.OnBlockBroken(
                world,
                pos,
                byPlayer,
                dropQuantityMultiplier,
                ref handling);

            if (handling == EnumHandling.PreventSubsequent)
            {
                return;
            }

            if (handling == EnumHandling.PreventDefault)
            {
                preventDefault = true;
            }
        }

        if (preventDefault)
        {
            return;
        }

        // A null player counts as non-creative, so breaks with no player still drop the barrel and
        // play the sound.
        if (world.Side == EnumAppSide.Server && byPlayer?.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            string wood = Variant["wood"];
            string metal = Variant["metal"];

            if (!string.IsNullOrEmpty(wood) && !string.IsNullOrEmpty(metal))
            {
                // For example, a barrel with wood oak and metal tinbronze drops
                // "tanningbarrel-material-oak-tinbronze", which is the held form and not the
                // oriented world block.
                string dropCode = $"tanningbarrel-material-{wood}-{metal}";

                Block dropBlock = world.GetBlock(new AssetLocation("tanningbarrel", dropCode));

                if (dropBlock != null && dropBlock.BlockId != 0)
                {
                    world.SpawnItemEntity(new ItemStack(dropBlock), pos);
                }
                else
                {
                    api.Logger.Error("TanningBarrel: Missing drop block {0}", dropCode);
                }
            }
            else
            {
                api.Logger.Error("TanningBarrel: Missing drop material on {0}", Code);
            }

            // The break sound is only played on this server, non-creative path.
            world.PlaySoundAt(
                Sounds.GetBreakSound(byPlayer),
                pos,
                0,
                byPlayer);
        }

        // The block entity is told about the break before the block is replaced by air, while the
        // entity can still be found at the position.
        if (EntityClass != null)
        {
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
        }

        world.BlockAccessor.SetBlock(0, pos);
    }

    /// <summary>
    /// Falls back to the base text when no tanning barrel entity is present. Otherwise it lists the
    /// liquid, then the item slots, then the sealed progress.
    /// </summary>
    public override string GetPlacedBlockInfo(
        IWorldAccessor world,
        BlockPos pos,
        IPlayer forPlayer)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is not BETanningBarrel barrel)
        {
            return base.GetPlacedBlockInfo(world, pos, forPlayer);
        }

        StringBuilder builder = new();

        builder.AppendLine(
            Lang.Get("tanningbarrel:contents")
        );

        ItemSlot liquidSlot = barrel.Inventory[GetContainerSlotId(pos)];

        if (!liquidSlot.Empty)
        {
            ItemStack liquidStack = liquidSlot.Itemstack;

            WaterTightContainableProps props = GetContainableProps(liquidStack);

            if (props != null && props.ItemsPerLitre > 0)
            {
                // For example, 500 items at 100 items per litre gives 5 litres, shown with up to
                // two decimals as "5".
                double litres = liquidStack.StackSize / (double)props.ItemsPerLitre;

                builder.AppendLine(
                    "  " + Lang.Get(
                        "tanningbarrel:contents-liquid-volume",
                        $"{litres:0.##}",
                        liquidStack.GetName()
                    )
                );
            }
            else
            {
                // Liquids that have no valid ItemsPerLitre are shown as a raw item count instead.
                builder.AppendLine(
                    "  " + Lang.Get(
                        "tanningbarrel:contents-item-quantity",
                        liquidStack.StackSize,
                        liquidStack.GetName()
                    )
                );
            }
        }

        // Slots 0 to 15 are the item slots, which come before the liquid slot.
        for (int i = 0; i < TanningBarrelConstants.SolidSlotCount; i++)
        {
            ItemSlot slot = barrel.Inventory[i];

            if (slot.Empty)
            {
                continue;
            }

            ItemStack stack = slot.Itemstack;

            builder.AppendLine(
                "  " + Lang.Get(
                    "tanningbarrel:contents-item-quantity",
                    stack.StackSize,
                    stack.GetName()
                )
            );
        }

        if (barrel.Sealed)
        {
            // The elapsed time is clamped at zero so it is never negative. For example, sealed at
            // hour 100 and now at hour 112.46, this shows "12.5" out of the processing duration.
            double hoursElapsed = Math.Max(0, world.Calendar.TotalHours - barrel.SealedSinceTotalHours);

            builder.Append(
                Lang.Get(
                    "tanningbarrel:sealed-progress",
                    $"{hoursElapsed:0.#}",
                    $"{barrel.ProcessingDurationHours:0.#}"
                )
            );
        }

        return builder.ToString();
    }

    /// <summary>
    /// Clicked barrel stacks open the representative page, and any other stack opens its own page.
    /// </summary>
    private static string PageCodeForClickedStack(ICoreClientAPI capi, ItemStack clicked)
    {
        if (clicked.Collectible is not BlockTanningBarrel barrelBlock)
        {
            return GuiHandbookItemStackPage.PageCodeForStack(clicked);
        }

        return barrelBlock.HandbookPageCodeForStack(capi.World, clicked);
    }

    /// <summary>
    /// Runs only on the representative page. It gathers the shown grid recipes that output any
    /// tanningbarrel material variant and swaps the first grid-recipe slideshow and its output for
    /// ones that cycle through all of them. It expects the grid at the found index, the output two
    /// places after it and a quantity stack three places after it. Otherwise it logs a warning and
    /// leaves the page alone.
    /// </summary>
    private void ConsolidateHandbookRecipes(List<RichTextComponentBase> components, ICoreClientAPI capi, ActionConsumable<string> openDetailPageFor)
    {
        if (Code.Path != HandbookRepresentative)
        {
            return;
        }

        List<GridRecipe> tanningRecipes = [];

        foreach (GridRecipe recipe in capi.World.GridRecipes)
        {
            ItemStack outputStack = recipe.RecipeOutput?.ResolvedItemStack;

            if (!recipe.ShowInCreatedBy)
            {
                continue;
            }

            if (outputStack?.Collectible?.Code?.Domain != "tanningbarrel" || !outputStack.Collectible.Code.Path.StartsWith("tanningbarrel-material-", StringComparison.Ordinal))
            {
                continue;
            }

            tanningRecipes.Add(recipe);
        }

        if (tanningRecipes.Count == 0)
        {
            return;
        }

        int patternStart = components.FindIndex(component => component is SlideshowGridRecipeTextComponent);

        if (patternStart < 0 || patternStart + 3 >= components.Count ||
            components[patternStart] is not SlideshowGridRecipeTextComponent oldInput ||
            components[patternStart + 2] is not SlideshowItemstackTextComponent oldOutput ||
            components[patternStart + 3] is not SlideshowItemstackTextComponent oldQuantity)
        {
            capi.Logger.Warning("TanningBarrel: Expected handbook crafting components were not found");
            return;
        }

        SlideshowGridRecipeTextComponent slideshow = new(capi, tanningRecipes.ToArray(), 40, EnumFloat.Inline,
            clicked => openDetailPageFor(PageCodeForClickedStack(capi, clicked)))
        {
            VerticalAlign = oldInput.VerticalAlign,
            PaddingLeft = oldInput.PaddingLeft,
            PaddingRight = oldInput.PaddingRight
        };

        // The output shows whatever the recipe slideshow is currently displaying, so the input and
        // the output stay in step.
        SlideshowItemstackTextComponent output = new(capi, new ItemStack[1], 40, EnumFloat.Inline,
                clicked => openDetailPageFor(PageCodeForClickedStack(capi, clicked)))
            {
                overrideCurrentItemStack = slideshow.GenerateCurrentVisibleOutputStack,
                VerticalAlign = oldOutput.VerticalAlign,
                PaddingLeft = oldOutput.PaddingLeft,
                PaddingRight = oldOutput.PaddingRight,
                ShowStackSize = true
            };

        // The existing quantity component is kept but now shows the first returned ingredient
        // stack of the recipe currently visible. It shows nothing when the recipe has no returned
        // stacks.
        oldQuantity.overrideCurrentItemStack = () =>
        {
            CraftingRecipeIngredient[] ingredients = slideshow.CurrentVisibleRecipe?.Recipe?.ResolvedIngredients;

            if (ingredients == null)
            {
                return null;
            }

            foreach (CraftingRecipeIngredient ingredient in ingredients)
            {
                ItemStack stack = ingredient?.ReturnedStack?.ResolvedItemStack;

                if (stack != null)
                {
                    return stack;
                }
            }

            return null;
        };

        // The old components are disposed only after they have been replaced in the list. The
        // quantity component at the third offset stays in place.
        components[patternStart] = slideshow;
        components[patternStart + 2] = output;
        oldInput.Dispose();
        oldOutput.Dispose();
    }

    /// <summary>
    /// The recipe consolidation runs first. Then the last "stored in" heading and everything after
    /// it are disposed and removed, and the section is rebuilt with the tanning liquids only. If
    /// that heading is missing, the page keeps its original section.
    /// </summary>
    public void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
    {
        ConsolidateHandbookRecipes(components, capi, openDetailPageFor);

        string heading = Lang.Get("handbook-storedin") + "\n";
        int headingIndex = components.FindLastIndex(component => component is RichTextComponent text && text.DisplayText == heading);

        if (headingIndex < 0)
        {
            return;
        }

        for (int index = headingIndex; index < components.Count; index++)
        {
            components[index].Dispose();
        }

        components.RemoveRange(headingIndex, components.Count - headingIndex);

        List<ItemStack> liquids = [];
        // Duplicate liquids are dropped by their full code string, so each liquid appears once
        // even if allStacks has several stacks of it.
        HashSet<string> seenCodes = new(StringComparer.Ordinal);

        foreach (ItemStack stack in allStacks)
        {
            if (IsAllowedTanningLiquid(stack) && seenCodes.Add(stack.Collectible.Code.ToString()))
            {
                liquids.Add(stack);
            }
        }

        // When no stack qualifies, the "stored in" section stays removed entirely.
        if (liquids.Count == 0)
        {
            return;
        }

        // A line break comes before the heading only if other components are already above it.
        bool withLineBreak = components.Count > 0;

        CollectibleBehaviorHandbookTextAndExtraInfo.AddHeading(
            components,
            capi,
            "handbook-storedin",
            ref withLineBreak);

        foreach (ItemStack liquid in liquids)
        {
            components.Add(new SlideshowItemstackTextComponent(capi, [liquid], 40, EnumFloat.Inline,
                clicked => openDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(clicked))));
        }
    }
}
