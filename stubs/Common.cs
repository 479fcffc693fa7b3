// Stand-in for the host game's API (assets, logging, mod systems, core API): written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// The values here are 0 and 1, unlike the game's flags enum, where Server is 1, Client is 2
    /// and Universal is both.
    /// </summary>
    public enum EnumAppSide { Server, Client }
    public enum EnumItemClass { Block, Item }
    public enum EnumMergePriority { AutoMerge }
    /// <summary>
    /// Handled is not defined here, so PreventDefault is 1 and PreventSubsequent is 2, unlike the
    /// game, where Handled is 1 and the two that follow are 2 and 3.
    /// </summary>
    public enum EnumHandling { PassThrough, PreventDefault, PreventSubsequent }
    public enum EnumGameMode { Survival, Creative }
    public enum EnumTransitionType { Perish }
    [Flags] public enum EnumBlockAccessFlags { BuildOrBreak = 1, Use = 2 }
    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T t);

    public class AssetLocation
    {
        public string Domain, Path;
        public AssetLocation(string domainAndPath) : this(null, domainAndPath) { }
        public AssetLocation(string domain, string path)
        {
            int colon = path.IndexOf(':');
            if (colon >= 0) { domain = path[..colon]; path = path[(colon + 1)..]; }
            Domain = domain ?? "game"; Path = path;
        }
        public static AssetLocation Create(string domainAndPath, string defaultDomain) => new(defaultDomain, domainAndPath);
        public AssetLocation Clone() => new(Domain, Path);
        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (!Path.EndsWith(appendix, StringComparison.Ordinal)) Path += appendix;
            return this;
        }
        public override bool Equals(object obj) => obj is AssetLocation other && other.Domain == Domain && other.Path == Path;
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    public interface IAsset
    {
        byte[] Data { get; set; }
        bool IsPatched { get; set; }
        string ToText();
    }

    public class Asset : IAsset
    {
        private byte[] data;
        public string FilePath;
        public byte[] Data { get => data ??= File.ReadAllBytes(FilePath); set => data = value; }
        public bool IsPatched { get; set; }
        public string ToText() => Encoding.UTF8.GetString(Data);
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        List<AssetLocation> GetLocations(string pathBegins, string domain = null);
    }

    /// <summary>Indexes the asset folders (each holding domain folders) once; later folders win.</summary>
    public class AssetManager : IAssetManager
    {
        private readonly Dictionary<AssetLocation, Asset> assets = new();
        public AssetManager(IEnumerable<string> assetFolders)
        {
            foreach (string root in assetFolders.Where(Directory.Exists))
                foreach (string domainDir in Directory.GetDirectories(root))
                    foreach (string file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                    {
                        var loc = new AssetLocation(System.IO.Path.GetFileName(domainDir),
                            System.IO.Path.GetRelativePath(domainDir, file).Replace('\\', '/'));
                        assets[loc] = new Asset { FilePath = file };
                    }
        }
        public IAsset TryGet(AssetLocation location, bool loadAsset = true) => assets.GetValueOrDefault(location);
        public List<AssetLocation> GetLocations(string pathBegins, string domain = null) =>
            assets.Keys.Where(l => l.Path.StartsWith(pathBegins, StringComparison.Ordinal) && (domain == null || l.Domain == domain))
                .OrderBy(l => l.Domain, StringComparer.Ordinal).ThenBy(l => l.Path, StringComparer.Ordinal).ToList();
    }

    public interface ILogger
    {
        void Error(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Notification(string format, params object[] args);
    }

    /// <summary>Prints each line and keeps it with its level.</summary>
    public class Logger(string side) : ILogger
    {
        public readonly List<(string Level, string Message)> Lines = new();
        public void Error(string format, params object[] args) => Log("Error", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        private void Log(string level, string format, object[] args)
        {
            string message = args.Length > 0 ? string.Format(format, args) : format;
            Lines.Add((level, message));
            Console.WriteLine($"[{side} {level}] {message}");
        }
    }

    public abstract class ModSystem
    {
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IAssetManager Assets { get; }
        ILogger Logger { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
        EntityControls EntityControls { get; }
    }

    public class EntityControls { public bool ShiftKey; }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        void OpenInventory(InventoryBase inventory);
        void CloseInventory(InventoryBase inventory);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
        /// <summary>Horizontal facing that SuggestedHVOrientation reads.</summary>
        BlockFacing Facing { get; }
    }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        float HoursPerDay { get; }
    }

    public interface IClaims
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags flags);
    }

    public interface IWorldChunk { void MarkModified(); }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void ExchangeBlock(int blockId, BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        IBlockAccessor BlockAccessor { get; }
        IGameCalendar Calendar { get; }
        IClaims Claims { get; }
        List<GridRecipe> GridRecipes { get; }
        Block GetBlock(AssetLocation code);
        void SpawnItemEntity(ItemStack stack, BlockPos pos);
        void PlaySoundAt(AssetLocation sound, BlockPos pos, double yOffset, IPlayer byPlayer);
    }

    public record SoundAttributes(AssetLocation Location, bool RandomizePitch);

    /// <summary>Packets that the inventory and the slot grid hand to the client network.</summary>
    public record InventoryPacket(string Kind, string InventoryId, int PacketId = 0, byte[] Data = null);
}

namespace Vintagestory.API.Common.Entities
{
    /// <summary>Only handed on as null by the mod.</summary>
    public class Entity { }
}
