// Stand-in for the host game's API (positions, block entities, the world of one side): written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.MathTools
{
    public class BlockPos(int x, int y, int z)
    {
        public int X = x, Y = y, Z = z;
        public BlockPos AddCopy(BlockFacing facing) => new(X + facing.DX, Y, Z + facing.DZ);
        public BlockPos Copy() => new(X, Y, Z);
        public override bool Equals(object obj) => obj is BlockPos other && other.X == X && other.Y == Y && other.Z == Z;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class BlockFacing(string code, int dx, int dz)
    {
        public readonly string Code = code;
        public readonly int DX = dx, DZ = dz;
        public static readonly BlockFacing NORTH = new("north", 0, -1), EAST = new("east", 1, 0),
            SOUTH = new("south", 0, 1), WEST = new("west", -1, 0);
    }

    public class Vec3f(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;
    }
}

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;

        public virtual void Initialize(ICoreAPI api) => Api = api;

        /// <summary>
        /// The interval is ignored and the listener is only stored for the host to call, unlike the
        /// game, which runs it on that timer; the returned id is just the list count.
        /// </summary>
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            GameWorld world = (GameWorld)Api.World;
            world.TickListeners.Add((this, onGameTick));
            return world.TickListeners.Count;
        }

        /// <summary>
        /// On the server this writes the entity's tree straight into the client entity at the same
        /// position, whereas the game sends block entity data to clients as a packet.
        /// </summary>
        public void MarkDirty(bool redrawOnClient = false) => (Api?.World as GameWorld)?.BlockEntityDirty(this, redrawOnClient);

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) =>
            Pos ??= new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));

        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;
        public virtual void OnBlockUnloaded() => OnBlockRemoved();

        /// <summary>Stops the entity's tick listeners.</summary>
        public virtual void OnBlockRemoved() => (Api?.World as GameWorld)?.TickListeners.RemoveAll(listener => listener.Owner == this);
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }

        /// <summary>Asks the world's claims whether the player may act at the position.</summary>
        public class CachedAccessPerms(IWorldAccessor world, BlockPos pos, IPlayer player)
        {
            public bool IsInteractingPlayerAllowedTo(EnumBlockAccessFlags flags, bool allowUse, string domain) =>
                world.Claims.TryAccess(player, pos, flags);
        }
    }

    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos, api);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            TreeAttribute inventoryTree = new();
            Inventory.ToTreeAttributes(inventoryTree);
            tree["inventory"] = inventoryTree;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"), worldForResolving);
        }

        /// <summary>Drops every stack left in the inventory.</summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            for (int i = 0; i < Inventory.Count; i++)
            {
                if (Inventory[i].Empty) continue;
                Api.World.SpawnItemEntity(Inventory[i].Itemstack, Pos);
                Inventory[i].Itemstack = null;
            }
        }
    }
}

namespace GameStandIn
{
    public class Calendar : IGameCalendar
    {
        public double TotalHours { get; set; }
        public float HoursPerDay => 24;
    }

    /// <summary>Positions claimed by a player; anyone else is refused there.</summary>
    public class ClaimRegistry : IClaims
    {
        public readonly Dictionary<BlockPos, string> Owners = new();
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags flags) =>
            !Owners.TryGetValue(pos, out string owner) || owner == player.PlayerUID;
    }

    public class Chunk(GameWorld world) : IWorldChunk
    {
        public void MarkModified() => world.ChunkModifications++;
    }

    /// <summary>
    /// The world of one side. The server's mirrors what it places, exchanges, removes and syncs to the client's.
    /// </summary>
    public class GameWorld(SideApi api) : IWorldAccessor, IBlockAccessor
    {
        public readonly SideApi Api = api;
        public readonly List<Block> Blocks = new();
        public readonly List<Item> Items = new();
        public readonly List<BarrelRecipe> BarrelRecipes = new();
        public List<GridRecipe> GridRecipes { get; } = new();
        private readonly Dictionary<BlockPos, int> blockIds = new();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
        public readonly List<(BlockEntity Owner, Action<float> OnTick)> TickListeners = new();
        public readonly List<(ItemStack Stack, BlockPos Pos)> SpawnedItems = new();
        public readonly List<AssetLocation> PlayedSounds = new();
        public readonly Dictionary<BlockPos, List<MeshData>> Meshes = new();
        public int ChunkModifications;

        public EnumAppSide Side => Api.Side;
        private GameWorld Client => Api.Host.Client.World;
        public IBlockAccessor BlockAccessor => this;
        public IGameCalendar Calendar => Api.Host.Calendar;
        public IClaims Claims => Api.Host.Claims;

        public Block GetBlock(AssetLocation code) => Blocks.FirstOrDefault(block => block.Code.Equals(code));
        public CollectibleObject GetCollectible(EnumItemClass type, AssetLocation code) =>
            type == EnumItemClass.Block ? GetBlock(code) : Items.FirstOrDefault(item => item.Code.Equals(code));
        public Block GetBlock(BlockPos pos) => Blocks[blockIds.GetValueOrDefault(pos)];
        public BlockEntity GetBlockEntity(BlockPos pos) => BlockEntities.GetValueOrDefault(pos);
        /// <summary>
        /// Each call makes a new chunk object whose MarkModified only bumps ChunkModifications,
        /// instead of returning the chunk that holds the position.
        /// </summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => new Chunk(this);
        public InventoryBase FindInventory(string inventoryId) =>
            BlockEntities.Values.OfType<BlockEntityContainer>().Select(be => be.Inventory).FirstOrDefault(inv => inv.InventoryID == inventoryId);

        /// <summary>Replaces the block, creating and initialising the block entity its class names.</summary>
        public void SetBlock(int blockId, BlockPos pos)
        {
            if (BlockEntities.Remove(pos, out BlockEntity old)) old.OnBlockRemoved();
            blockIds[pos] = blockId;
            Block block = Blocks[blockId];
            if (block.EntityClass != null)
            {
                BlockEntity be = (BlockEntity)Activator.CreateInstance(Api.BlockEntityClasses[block.EntityClass]);
                be.Pos = pos.Copy();
                be.Block = block;
                BlockEntities[be.Pos] = be;
                be.Initialize(Api);
            }
            if (Side != EnumAppSide.Server) return;
            Client.SetBlock(blockId, pos);
            if (GetBlockEntity(pos) is { } created) BlockEntityDirty(created, true);
        }

        /// <summary>Swaps the block and keeps the block entity.</summary>
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            blockIds[pos] = blockId;
            if (GetBlockEntity(pos) is { } be) be.Block = Blocks[blockId];
            if (Side == EnumAppSide.Server) Client.ExchangeBlock(blockId, pos);
        }

        /// <summary>
        /// Only the stack and position are recorded; no item entity appears in the world as it
        /// would in the game.
        /// </summary>
        public void SpawnItemEntity(ItemStack stack, BlockPos pos) => SpawnedItems.Add((stack, pos.Copy()));
        /// <summary>
        /// Only the sound is recorded, and position, offset and player are ignored, while the game
        /// plays it at the position.
        /// </summary>
        public void PlaySoundAt(AssetLocation sound, BlockPos pos, double yOffset, IPlayer byPlayer) => PlayedSounds.Add(sound);

        /// <summary>On the server, sends the entity's tree to the client's entity; on the client, redraws.</summary>
        public void BlockEntityDirty(BlockEntity be, bool redrawOnClient)
        {
            if (Side == EnumAppSide.Server)
            {
                if (Client.GetBlockEntity(be.Pos) is not { } mirror) return;
                TreeAttribute tree = new();
                be.ToTreeAttributes(tree);
                mirror.FromTreeAttributes(tree, Client);
            }
            else if (redrawOnClient) Redraw(be.Pos);
        }

        /// <summary>Runs the entity's tesselation and keeps the meshes it added for the position.</summary>
        public void Redraw(BlockPos pos)
        {
            MeshPool pool = new();
            GetBlockEntity(pos)?.OnTesselation(pool, Api.Host.Client.Tesselator);
            Meshes[pos] = pool.Meshes;
        }
    }
}
