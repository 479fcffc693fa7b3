// Stand-in for the host game's API (inventories, slots, inventory packets, the player): written from the mod's calls.
using System;
using System.Collections.Generic;
using GameStandIn;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public class ItemSlot(InventoryBase inventory)
    {
        public InventoryBase Inventory { get; } = inventory;
        public ItemStack Itemstack { get; set; }
        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;
        public virtual int MaxSlotStackSize => 64;
        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) =>
            Empty || Itemstack.Equals(null, sourceSlot.Itemstack);
        public virtual int GetRemainingSlotSpace(ItemStack forStack) =>
            Math.Min(MaxSlotStackSize, forStack.Collectible.MaxStackSize) - StackSize;
        public void MarkDirty() => Inventory?.DidModifyItemSlot(this);

        /// <summary>Moves up to quantity items into the sink when the sink can hold and take them.</summary>
        public int TryPutInto(ItemSlot sinkSlot, int quantity)
        {
            if (Empty || !sinkSlot.CanHold(this) || !sinkSlot.CanTakeFrom(this)) return 0;
            int moved = Math.Min(Math.Min(quantity, StackSize), sinkSlot.GetRemainingSlotSpace(Itemstack));
            if (moved <= 0) return 0;
            if (sinkSlot.Empty) { sinkSlot.Itemstack = Itemstack.Clone(); sinkSlot.Itemstack.StackSize = moved; }
            else sinkSlot.Itemstack.StackSize += moved;
            TakeOut(moved);
            sinkSlot.MarkDirty();
            MarkDirty();
            return moved;
        }

        public void TakeOut(int quantity)
        {
            Itemstack.StackSize -= quantity;
            if (Itemstack.StackSize <= 0) Itemstack = null;
        }
    }

    public abstract class InventoryBase
    {
        public ICoreAPI Api;
        public string InventoryID;
        public event Action<int> SlotModified;
        public InventoryNetworkUtil InvNetworkUtil { get; }
        protected InventoryBase(string className, string instanceId)
        {
            InventoryID = className + "-" + instanceId;
            InvNetworkUtil = new InventoryNetworkUtil(this);
        }
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; }

        public void LateInitialize(string inventoryId, ICoreAPI api)
        {
            InventoryID = inventoryId;
            Api = api;
        }

        public void DidModifyItemSlot(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) SlotModified?.Invoke(i);
        }

        public void DiscardAll()
        {
            for (int i = 0; i < Count; i++)
                if (!this[i].Empty) { this[i].Itemstack = null; DidModifyItemSlot(this[i]); }
        }

        /// <summary>The packet that asks the server to open this inventory for the player.</summary>
        public object Open(IPlayer player) => new InventoryPacket("open", InventoryID);
        public object Close(IPlayer player) => new InventoryPacket("close", InventoryID);

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            for (int i = 0; i < Count; i++)
            {
                ItemStack stack = this[i].Itemstack;
                if (stack == null) continue;
                TreeAttribute stackTree = new();
                stackTree.SetInt("class", (int)stack.Class);
                stackTree.SetString("code", stack.Collectible.Code.ToString());
                stackTree.SetInt("size", stack.StackSize);
                stackTree["attributes"] = stack.Attributes.Clone();
                tree[i.ToString()] = stackTree;
            }
        }

        /// <summary>Resolves each stored stack by its code in the given world.</summary>
        public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
        {
            for (int i = 0; i < Count; i++)
            {
                ITreeAttribute stackTree = tree?.GetTreeAttribute(i.ToString());
                CollectibleObject collectible = stackTree == null ? null :
                    ((GameWorld)world).GetCollectible((EnumItemClass)stackTree.GetInt("class"), new AssetLocation(stackTree.GetString("code")));
                this[i].Itemstack = collectible == null ? null :
                    new ItemStack(collectible, stackTree.GetInt("size")) { Attributes = stackTree.GetTreeAttribute("attributes").Clone() };
            }
        }
    }

    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

    public class InventoryGeneric : InventoryBase
    {
        private readonly ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots, string className, string instanceId, NewSlotDelegate onNewSlot) : base(className, instanceId)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] => slots[slotId];
    }

    /// <summary>
    /// Standard inventory packets. Packet 1 moves from the player's active hotbar slot into the slot named in
    /// the data (slot id, quantity).
    /// </summary>
    public class InventoryNetworkUtil(InventoryBase inventory)
    {
        public const int MoveIntoSlot = 1;

        public static byte[] MoveData(int slotId, int quantity) => [.. BitConverter.GetBytes(slotId), .. BitConverter.GetBytes(quantity)];

        public void HandleClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid != MoveIntoSlot) return;
            // Only packet id 1 is acted on and every other id is dropped, whereas the game's
            // network util handles a whole set of inventory packets; the source is the slot the
            // stub player reports as active.
            player.InventoryManager.ActiveHotbarSlot.TryPutInto(inventory[BitConverter.ToInt32(data, 0)], BitConverter.ToInt32(data, 4));
        }

        /// <summary>Sends the server's contents to the client's copy of this inventory.</summary>
        public void SendInventoryRollback(IServerPlayer player, int packetid, byte[] data)
        {
            // The server tree is written straight into the client world's inventory with the same
            // id, and packetid and data are ignored; the game sends the contents over the network
            // instead.
            TreeAttribute tree = new();
            inventory.ToTreeAttributes(tree);
            GameWorld client = ((SideApi)inventory.Api).Host.Client.World;
            client.FindInventory(inventory.InventoryID)?.FromTreeAttributes(tree, client);
        }
    }
}

namespace GameStandIn
{
    /// <summary>The one player of the stand-in game, the same object on both sides.</summary>
    public class Player : IServerPlayer, IWorldPlayerData, IPlayerInventoryManager
    {
        public Player(string uid)
        {
            PlayerUID = uid;
            Hotbar = new InventoryGeneric(10, "hotbar", uid, null);
        }
        public string PlayerUID { get; }
        public readonly InventoryGeneric Hotbar;
        public readonly List<InventoryBase> OpenedInventories = new();
        public EnumGameMode CurrentGameMode { get; set; }
        public EntityControls EntityControls { get; } = new();
        public BlockFacing Facing { get; set; } = BlockFacing.NORTH;
        public IWorldPlayerData WorldData => this;
        public IPlayerInventoryManager InventoryManager => this;
        /// <summary>
        /// This is always hotbar slot 0 here, while in the game the active slot follows the
        /// player's selected hotbar slot.
        /// </summary>
        public ItemSlot ActiveHotbarSlot => Hotbar[0];

        public void OpenInventory(InventoryBase inventory)
        {
            if (!OpenedInventories.Contains(inventory)) OpenedInventories.Add(inventory);
        }

        public void CloseInventory(InventoryBase inventory) => OpenedInventories.Remove(inventory);
    }
}
