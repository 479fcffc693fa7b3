/*
 * Finishes a tanning-solution brew on the server by converting the barrel's solid inputs and
 * liquid into a single liquid output. The recipe is found again through
 * TanningSolutionRecipeFinder and must agree with the recipe code and seal hours the caller passes
 * in. The output must have liquid container properties, and its volume must fit the capacity.
 * Freshness is carried over from copies of the inputs, and only then are the solid slots emptied
 * and the liquid slot replaced with the solution.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace tanningbarrel.Processing
{
    public static class TanningSolutionExecutor
    {
        public static bool TryComplete(
            ICoreAPI api,
            IEnumerable<BarrelRecipe> recipes,
            IReadOnlyList<ItemSlot> solidSlots,
            ItemSlot liquidSlot,
            float capacityLitres,
            string requiredRecipeCode,
            double requiredSealHours)
        {
            // A zero or negative capacity is refused here, before the litre comparison below.
            if (api.Side != EnumAppSide.Server || liquidSlot.Empty ||
                capacityLitres <= 0) return false;

            // The block-entity gate has already admitted this plan. Re-deriving it
            // here avoids a mutable instance field crossing the delayed-work boundary.
            if (!TanningSolutionRecipeFinder.TryFind(
                    api, recipes, solidSlots, liquidSlot,
                    out BarrelRecipe matchingRecipe, out int outputUnits) ||
                matchingRecipe == null ||
                matchingRecipe.Code != requiredRecipeCode ||
                matchingRecipe.SealHours != requiredSealHours ||
                outputUnits <= 0)
                return false;
            ItemStack output = matchingRecipe.Output?.ResolvedItemStack;
            if (output == null) return false;

            WaterTightContainableProps containableProps =
                BlockLiquidContainerBase.GetContainableProps(output);
            if (containableProps == null || containableProps.ItemsPerLitre <= 0)
                return false;
            // Output units are converted to litres using ItemsPerLitre. For example, 100 units at
            // 100 per litre is 1 litre, which is rejected only when capacity is below 1.
            if ((double)outputUnits / containableProps.ItemsPerLitre > capacityLitres)
                return false;

            ItemStack solution = output.Clone();
            solution.StackSize = outputUnits;

            // CarryOverFreshness is the game's safe transition-preserving path and
            // also updates the container's displayed hours. Input slots are emptied
            // only after that transformation definitively succeeds.
            TransitionableProperties[] resultingProperties =
                solution.Collectible.GetTransitionableProperties(
                    api.World, solution, null);
            TransitionableProperties spoilProperties = resultingProperties?.FirstOrDefault(
                p => p.Type == EnumTransitionType.Perish);
            if (spoilProperties != null)
            {
                // Every non-empty solid slot and the liquid slot contribute copies as freshness
                // sources, so the live stacks are not touched during the transfer.
                List<ItemSlot> freshnessSlots = new();
                foreach (ItemSlot slot in solidSlots)
                {
                    if (!slot.Empty)
                        freshnessSlots.Add(new ItemSlot(slot.Inventory)
                        {
                            Itemstack = slot.Itemstack.Clone()
                        });
                }
                freshnessSlots.Add(new ItemSlot(liquidSlot.Inventory)
                {
                    Itemstack = liquidSlot.Itemstack.Clone()
                });
                CollectibleObject.CarryOverFreshness(
                    api, freshnessSlots.ToArray(), new[] { solution }, spoilProperties);
            }

            // Inputs are cleared only after every check and the freshness step, so a false return
            // leaves the barrel unchanged.
            foreach (ItemSlot slot in solidSlots)
            {
                if (slot.Empty) continue;
                slot.Itemstack = null;
                slot.MarkDirty();
            }

            // The solution takes the whole liquid slot; the previous liquid is replaced, not
            // reduced.
            liquidSlot.Itemstack = solution;
            liquidSlot.MarkDirty();
            return true;
        }
    }
}
