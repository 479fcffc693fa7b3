/*
 * Fixes the barrel's slot layout, its 150-litre capacity and the packet IDs that the block entity
 * and dialog exchange.
 */
namespace tanningbarrel;

/// <summary>Single source of truth for the barrel physical layout and its 150 L capacity.</summary>
internal static class TanningBarrelConstants
{
    public const int SolidSlotCount = 16;
    public const int LiquidSlotIndex = 16;
    public const int LiquidCapacityLitres = 150;
}

/// <summary>Centralized, unique block-entity packet IDs.</summary>
internal static class TanningBarrelPacketIds
{
    /// <summary>
    /// The boundary equals OpenInventory, so `packetid &lt; InventoryPacketBoundary` sends only the
    /// standard inventory packets to the inventory handler.
    /// </summary>
    public const int InventoryPacketBoundary = 1000;
    public const int OpenInventory = 1000;
    public const int CloseInventory = 1001;
    public const int SealRequest = 1337;
    public const int SealRejected = 1338;
    public const int SealAccepted = 1339;
}
