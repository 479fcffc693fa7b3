/*
 * Finds the first enabled tanning-solution recipe that the barrel's current contents satisfy,
 * without changing any slot. All non-empty solid slots must hold equal stacks, and their sizes are
 * added into one cloned slot, so the game's matcher sees the whole batch as one input next to a
 * copy of the liquid. Recipes whose resolved output lacks liquid container properties are skipped.
 * When a player is given, the player-aware overload of Matches is used. The executor calls this
 * again at completion time to confirm that the contents still match.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace tanningbarrel.Processing
{
    public static class TanningSolutionRecipeFinder
    {
        public static bool TryFind(
            ICoreAPI api,
            IEnumerable<BarrelRecipe> recipes,
            IReadOnlyList<ItemSlot> solidSlots,
            ItemSlot liquidSlot,
            out BarrelRecipe matchingRecipe,
            out int outputUnits,
            IPlayer forPlayer = null)
        {
            matchingRecipe = null;
            outputUnits = 0;
            if (liquidSlot.Empty)
                return false;

            ItemSlot firstInput = null;
            int solidUnits = 0;
            foreach (ItemSlot slot in solidSlots)
            {
                if (slot.Empty) continue;
                // Any two non-equal solid stacks stop the search, so a batch can only be made from
                // one kind of input.
                if (firstInput != null &&
                    !firstInput.Itemstack.Equals(
                        api.World, slot.Itemstack, System.Array.Empty<string>()))
                    return false;
                firstInput ??= slot;
                // The running total is guarded against int overflow; if it would overflow, the
                // search fails instead of wrapping.
                if (slot.StackSize > int.MaxValue - solidUnits) return false;
                solidUnits += slot.StackSize;
            }
            if (firstInput == null) return false;

            // The inputs are copied so Matches can validate the whole batch without
            // mutating the live slots.
            ItemSlot matchingSlot = new ItemSlot(firstInput.Inventory)
            {
                Itemstack = firstInput.Itemstack.Clone()
            };
            // The merged copy carries the total; for example, equal stacks of 4 and 6 become one
            // slot of 10.
            matchingSlot.Itemstack.StackSize = solidUnits;
            ItemSlot liquidCopy = new ItemSlot(liquidSlot.Inventory)
            {
                Itemstack = liquidSlot.Itemstack.Clone()
            };

            ItemSlot[] slots = { matchingSlot, liquidCopy };
            foreach (BarrelRecipe recipe in recipes)
            {
                if (!recipe.Enabled ||
                    !TanningRecipeClassifier.IsSolutionRecipe(recipe.Code))
                    continue;

                ItemStack output = recipe.Output?.ResolvedItemStack;
                if (output == null) continue;
                WaterTightContainableProps containableProps =
                    BlockLiquidContainerBase.GetContainableProps(output);
                if (containableProps == null) continue;

                bool matches = forPlayer != null
                    ? recipe.Matches(forPlayer, slots, out int outSize)
                    : recipe.Matches(slots, out outSize);
                // The first recipe that matches with a positive output size wins, so enumeration
                // order decides between overlapping recipes.
                if (matches && outSize > 0)
                {
                    matchingRecipe = recipe;
                    outputUnits = outSize;
                    return true;
                }
            }
            return false;
        }
    }

}
