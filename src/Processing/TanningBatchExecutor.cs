/*
 * Finishes a hide-tanning batch on the server by turning a plan from TanningBatchPlanner into
 * output stacks and then committing them to the barrel's slots. Each planned slot must still hold
 * exactly the planned count, and each recipe output is cloned and scaled to that entry's output
 * count. Freshness is carried over from copies of the hide and liquid stacks.
 * TanningOutputAllocator then lays the outputs out across the solid slots, and only after that
 * succeeds are the live slots overwritten and the liquid reduced. Every failure before the commit
 * returns false with no slot changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace tanningbarrel.Processing
{
    public static class TanningBatchExecutor
    {
        public static bool TryCompleteBatch(ICoreAPI api,
            IEnumerable<BarrelRecipe> recipes, IReadOnlyList<ItemSlot> solidSlots,
            ItemSlot liquidSlot)
        {
            if (api.Side != EnumAppSide.Server) return false;
            if (!TanningBatchPlanner.TryBuildBatch(
                recipes, solidSlots, liquidSlot, out TanningBatchPlan plan) || plan == null)
                return false;
            // A plan that consumes more liquid than the slot holds is rejected, so the remaining
            // stack size can never go negative.
            if (plan.ConsumedLiquidUnits < 0 ||
                plan.ConsumedLiquidUnits > liquidSlot.StackSize)
                return false;
            List<ItemStack> produced = [];
            foreach (TanningBatchEntry entry in plan.Entries)
            {
                ItemSlot solidSlot = solidSlots[entry.SlotIndex];
                ItemStack recipeOutput = entry.Recipe.Output?.ResolvedItemStack;
                // This rechecks that each slot still holds exactly the counts the plan was built
                // from; if they differ, the whole batch is refused rather than resized.
                if (solidSlot.Empty || solidSlot.StackSize != entry.InputCount ||
                    recipeOutput == null || entry.OutputCount <= 0)
                    return false;
                ItemStack output = recipeOutput.Clone();
                output.StackSize = entry.OutputCount;
                TransitionableProperties[] results = output.Collectible
                    .GetTransitionableProperties(api.World, output, null);
                TransitionableProperties spoilProps = results?.FirstOrDefault(
                    p => p.Type == EnumTransitionType.Perish);
                if (spoilProps != null)
                {
                    // The freshness source is a cloned hide slot plus a cloned liquid slot, so
                    // CarryOverFreshness only reads copies and the live slots stay unchanged if
                    // the batch fails later.
                    ItemSlot sourceSlot = new ItemSlot(solidSlot.Inventory)
                    {
                        Itemstack = solidSlot.Itemstack.Clone()
                    };
                    ItemSlot liquidCopy = new ItemSlot(liquidSlot.Inventory)
                    {
                        Itemstack = liquidSlot.Itemstack.Clone()
                    };
                    CollectibleObject.CarryOverFreshness(api,
                        [sourceSlot, liquidCopy], [output], spoilProps);
                }
                produced.Add(output);
            }
            // Transfers go straight into stable destination allocations. Never
            // retain the original containers as a live fallback or discard them ad hoc.
            if (!TanningOutputAllocator.TryAllocate(
                api, solidSlots, produced, out ItemStack[] allocated))
                return false;
            // The liquid is reduced by the consumed units, not the required units; for example, 50
            // held minus 20 consumed leaves 30. A result of exactly zero empties the slot.
            ItemStack remainingLiquid = liquidSlot.Itemstack.Clone();
            remainingLiquid.StackSize -= plan.ConsumedLiquidUnits;
            // Every solid slot is overwritten by the allocation, including slots left null; the
            // live slots are changed only after the allocation has succeeded.
            for (int index = 0; index < solidSlots.Count; index++)
                solidSlots[index].Itemstack = allocated[index];
            liquidSlot.Itemstack = remainingLiquid.StackSize == 0 ? null : remainingLiquid;
            foreach (ItemSlot slot in solidSlots) slot.MarkDirty();
            liquidSlot.MarkDirty();
            return true;
        }
    }
}
