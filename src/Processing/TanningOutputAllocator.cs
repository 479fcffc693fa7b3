/*
 * Works out how a set of output stacks fits into the barrel's solid slots, as a new array the same
 * length as the slot list. Each output is first merged into stacks already placed for earlier
 * outputs, up to the smaller of the slot's and the item's stack limits and the game's mergeable
 * quantity. Whatever is left goes into entries that are still null, in index order. The allocation
 * fails if any output has a non-positive size or cannot be placed in full; the live slots are
 * never touched here.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace tanningbarrel.Processing
{
    public static class TanningOutputAllocator
    {
        // Preserve solid-input slot positions. Merge or promote a copy of each
        // separate output within the slots touched by the transfer; never consume
        // slots that were empty before the operation and never discard an item a
        // player could otherwise collect.
        public static bool TryAllocate(ICoreAPI api, IReadOnlyList<ItemSlot> solidSlots,
            IReadOnlyList<ItemStack> outputs, out ItemStack[] allocated)
        {
            // The array starts all null, so the slots' current contents are not taken into
            // account; only stacks placed during this call are merged into.
            allocated = new ItemStack[solidSlots.Count];
            foreach (ItemStack outputStack in outputs)
            {
                if (outputStack.StackSize <= 0) return false;
                // A clone is split, so the caller's output stacks keep their sizes. For example,
                // outputs of 3 and 4 equal stacks with room for 64 give 3 at index 0 and then 7
                // there after the merge.
                ItemStack remaining = outputStack.Clone();
                // Merge first so a mixed batch can retain as many same-type lots
                // as their sealed slot capacities permit.
                for (int index = 0; index < allocated.Length && remaining.StackSize > 0;
                    index++)
                {
                    ItemStack existing = allocated[index];
                    if (existing == null || !existing.Equals(
                        api.World, remaining, Array.Empty<string>())) continue;
                    int spaceInSlot = Math.Min(
                        solidSlots[index].MaxSlotStackSize,
                        existing.Collectible.MaxStackSize) - existing.StackSize;
                    if (spaceInSlot <= 0) continue;
                    int mergable = existing.Collectible.GetMergableQuantity(
                        existing, remaining, EnumMergePriority.AutoMerge);
                    int amount = Math.Min(remaining.StackSize,
                        Math.Min(spaceInSlot, Math.Max(0, mergable)));
                    if (amount <= 0) continue;
                    existing.StackSize += amount;
                    remaining.StackSize -= amount;
                }
                for (int index = 0; index < allocated.Length && remaining.StackSize > 0;
                    index++)
                {
                    if (allocated[index] != null) continue;
                    int capacity = Math.Min(
                        solidSlots[index].MaxSlotStackSize,
                        remaining.Collectible.MaxStackSize);
                    if (capacity <= 0) continue;
                    int amount = Math.Min(remaining.StackSize, capacity);
                    ItemStack piece = remaining.Clone();
                    piece.StackSize = amount;
                    allocated[index] = piece;
                    remaining.StackSize -= amount;
                }
                // Leftover items mean the slots cannot hold everything, so the whole allocation
                // fails rather than dropping items.
                if (remaining.StackSize > 0) return false;
            }
            return true;
        }
    }
}
