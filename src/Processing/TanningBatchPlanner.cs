/*
 * Plans a hide-tanning batch across several solid slots and one shared liquid slot without
 * changing any of them. Each non-empty slot has to find an enabled, sealable hide recipe whose
 * scaled liquid need, tested on a liquid copy trimmed to exactly that need, passes the game's own
 * recipe matcher. The first recipe accepted locks the recipe code and seal hours for the rest of
 * the batch. The liquid totals are then summed with overflow checks, and the plan is kept only if
 * the liquid slot covers the total required.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace tanningbarrel.Processing
{
    /// <summary>
    /// RequiredLiquidUnits is the total that must be present; ConsumedLiquidUnits is the total
    /// actually removed, and it can be smaller when an ingredient sets a separate consume quantity.
    /// </summary>
    public sealed class TanningBatchPlan
    {
        public required IReadOnlyList<TanningBatchEntry> Entries { get; init; }
        public required int RequiredLiquidUnits { get; init; }
        public required int ConsumedLiquidUnits { get; init; }
        public required double SealHours { get; init; }
    }

    /// <summary>
    /// SlotIndex refers to the solidSlots list passed to the planner. InputCount records the slot's
    /// stack size at planning time, so the executor can detect later changes.
    /// </summary>
    public sealed class TanningBatchEntry
    {
        public required int SlotIndex { get; init; }
        public required BarrelRecipe Recipe { get; init; }
        public required int InputCount { get; init; }
        public required int OutputCount { get; init; }
    }

    public static class TanningBatchPlanner
    {
        /// <summary>
        /// Returns the first hide recipe, in enumeration order, that is enabled, has positive seal
        /// hours and passes the game's matcher against the two slots. outputCount is the batch
        /// count that the matcher returns.
        /// </summary>
        public static bool TryFindHideRecipe(
            IEnumerable<BarrelRecipe> recipes, ItemSlot hideSlot,
            ItemSlot liquidSlot, out BarrelRecipe matchingRecipe, out int outputCount)
        {
            matchingRecipe = null;
            outputCount = 0;
            if (hideSlot.Empty || liquidSlot.Empty) return false;
            ItemSlot[] slots = [hideSlot, liquidSlot];
            foreach (BarrelRecipe recipe in recipes)
            {
                if (!recipe.Enabled || recipe.SealHours <= 0 ||
                    !TanningRecipeClassifier.IsHideRecipe(recipe.Code)) continue;
                // The game's own matcher handles ingredient and exact liquid
                // requirements, so no separate matcher is needed.
                if (!recipe.Matches(slots, out int batchCount)) continue;
                matchingRecipe = recipe;
                outputCount = batchCount;
                return true;
            }
            return false;
        }

        public static bool TryBuildBatch(
            IEnumerable<BarrelRecipe> recipes,
            IReadOnlyList<ItemSlot> solidSlots, ItemSlot liquidSlot,
            out TanningBatchPlan plan)
        {
            plan = null;
            // An empty liquid slot or an empty list of solid slots never produces a plan.
            if (liquidSlot.Empty || solidSlots.Count == 0) return false;

            List<BarrelRecipe> recipeList = recipes.ToList();
            List<TanningBatchEntry> entries = [];
            string sealedRecipeCode = null;
            double sealHours = 0;
            int requiredUnits = 0;
            int consumed = 0;

            for (int slotIndex = 0; slotIndex < solidSlots.Count; slotIndex++)
            {
                ItemSlot slot = solidSlots[slotIndex];
                if (slot.Empty) continue;

                bool matched = false;
                foreach (BarrelRecipe recipe in recipeList)
                {
                    // TryCalculate scales the recipe's single liquid ingredient by this slot's
                    // hide count. Its output count is discarded here, because the entry's output
                    // comes from the matcher instead.
                    if (!recipe.Enabled || recipe.SealHours <= 0 ||
                        !TanningRecipeMath.TryCalculate(
                            recipe, slot.StackSize, out int slotRequired,
                            out int slotConsumed, out _)) continue;
                    // Once one slot has matched, later slots may only use a recipe with the same
                    // code and seal hours, so the batch shares a single seal duration.
                    if (sealedRecipeCode != null &&
                        (recipe.Code != sealedRecipeCode ||
                         recipe.SealHours != sealHours)) continue;

                    ItemSlot hideCopy = new ItemSlot(slot.Inventory)
                    {
                        Itemstack = slot.Itemstack.Clone()
                    };
                    ItemSlot liquidCopy = new ItemSlot(liquidSlot.Inventory)
                    {
                        Itemstack = liquidSlot.Itemstack.Clone()
                    };
                    // The liquid copy is trimmed to exactly this slot's share. For example, 2
                    // units per hide with 4 hides gives 8, so the matcher checks this slot's need
                    // alone rather than the whole barrel's liquid.
                    liquidCopy.Itemstack.StackSize = slotRequired;
                    if (TryFindHideRecipe(
                        [recipe], hideCopy, liquidCopy,
                        out BarrelRecipe matchedRecipe, out int slotOutput) &&
                        matchedRecipe?.Output?.ResolvedItemStack != null && slotOutput > 0)
                    {
                        // The sums are checked in long arithmetic, and overflow rejects the batch
                        // instead of wrapping.
                        if ((long)requiredUnits + slotRequired > int.MaxValue ||
                            (long)consumed + slotConsumed > int.MaxValue) return false;
                        requiredUnits += slotRequired;
                        consumed += slotConsumed;
                        entries.Add(new TanningBatchEntry
                        {
                            SlotIndex = slotIndex,
                            Recipe = matchedRecipe,
                            InputCount = slot.StackSize,
                            OutputCount = slotOutput
                        });
                        sealedRecipeCode ??= recipe.Code;
                        sealHours = recipe.SealHours;
                        matched = true;
                        break;
                    }
                }

                // A non-empty slot that no recipe accepts rejects the whole batch; the plan never
                // skips a slot.
                if (!matched) return false;
            }

            // The liquid is compared against the sum of every slot's need. For example, slots of 3
            // and 4 hides at 2 units per hide need 14, so 10 units of liquid fail.
            if (entries.Count == 0 || liquidSlot.StackSize < requiredUnits)
                return false;
            plan = new TanningBatchPlan
            {
                Entries = entries,
                RequiredLiquidUnits = requiredUnits,
                ConsumedLiquidUnits = consumed,
                SealHours = sealHours
            };
            return true;
        }
    }
}
