/*
 * Item slot that accepts a stack only when the supplied predicate approves it and the base slot
 * rules also allow it, both for direct placement and for merging from another slot.
 */
using System;
using Vintagestory.API.Common;

namespace tanningbarrel.Inventory;

public sealed class ItemSlotTanning(InventoryBase inventory, Func<ItemStack, bool> isAllowed) : ItemSlot(inventory)
{
    public override bool CanHold(ItemSlot sourceSlot) =>
        sourceSlot.Itemstack is { } itemStack && isAllowed(itemStack) && base.CanHold(sourceSlot);

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) =>
        sourceSlot.Itemstack is { } itemStack && isAllowed(itemStack) && base.CanTakeFrom(sourceSlot, priority);
}
