// Stand-in for the host game's API (collectibles, blocks, stacks, JSON attributes, tree attributes): written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public class JsonObject(JToken token)
    {
        public readonly JToken Token = token;
        public JsonObject this[string key] => new((Token as JObject)?[key]);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;
        public T AsObject<T>(T defaultValue = default, string domain = "game") =>
            Exists ? Token.ToObject<T>(JsonSerializer.Create(Settings(domain))) : defaultValue;
        public static JsonSerializerSettings Settings(string domain) => new() { Converters = { new AssetLocationConverter(domain) } };
    }

    /// <summary>Reads "domain:path" strings, taking the given domain where none is written.</summary>
    public class AssetLocationConverter(string domain) : JsonConverter<AssetLocation>
    {
        public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            reader.Value is string text ? AssetLocation.Create(text, domain) : null;
        public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
    }

    public class TransitionableProperties { public EnumTransitionType Type; }

    public class ItemStack(CollectibleObject collectible, int stackSize = 1)
    {
        public CollectibleObject Collectible = collectible;
        public int StackSize = stackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        public EnumItemClass Class => Collectible.ItemClass;
        public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone() };
        /// <summary>
        /// The ignoredAttributes argument is not used in this stub, so every attribute must match,
        /// unlike the game, which leaves the named attributes out of the comparison.
        /// </summary>
        public bool Equals(IWorldAccessor world, ItemStack other, params string[] ignoredAttributes) =>
            other != null && other.Class == Class && other.Collectible.Code.Equals(Collectible.Code) && Attributes.Equals(other.Attributes);
        public string GetName() => Collectible.GetHeldItemName(this);
    }

    public abstract class CollectibleObject
    {
        protected ICoreAPI api;
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes = new(null);
        public int MaxStackSize = 64;
        public TransitionableProperties[] TransitionableProps;
        public abstract EnumItemClass ItemClass { get; }

        public virtual void OnLoaded(ICoreAPI api) => this.api = api;
        public virtual string GetHeldItemName(ItemStack itemStack) =>
            Lang.Get(Code.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "-" + Code.Path);
        public virtual List<ItemStack> GetHandBookStacks(ICoreClientAPI capi) => [new ItemStack(this)];
        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority) =>
            sinkStack.Equals(api?.World, sourceStack) ? Math.Max(0, Math.Min(MaxStackSize - sinkStack.StackSize, sourceStack.StackSize)) : 0;
        public virtual bool MatchesForCrafting(ItemStack inputStack, BarrelRecipe recipe, BarrelRecipeIngredient ingredient) => true;
        public virtual TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => TransitionableProps;

        /// <summary>Each output takes the age of its oldest input, kept in the "transitionedHours" attribute.</summary>
        public static void CarryOverFreshness(ICoreAPI api, ItemSlot[] inputSlots, ItemStack[] outStacks, TransitionableProperties props)
        {
            double oldest = inputSlots.Where(s => !s.Empty).Select(s => s.Itemstack.Attributes.GetDouble("transitionedHours")).DefaultIfEmpty(0).Max();
            if (oldest <= 0) return;
            foreach (ItemStack stack in outStacks) stack.Attributes.SetDouble("transitionedHours", oldest);
        }
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    /// <summary>Variant states by group code; a missing group reads as null.</summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key] => TryGetValue(key, out string value) ? value : null;
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
        public int Alpha = 255;
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation baseLocation) { Base = baseLocation; }
    }

    public class TextureDictionary : Dictionary<string, CompositeTexture>
    {
        public TextureDictionary(int capacity) : base(capacity) { }
    }

    public interface ITextureLocationDictionary { void AddTextureLocation(AssetLocation location); }

    public class CompositeShape
    {
        public float rotateX, rotateY, rotateZ;
    }

    public class BlockSounds
    {
        public AssetLocation Break;
        public AssetLocation GetBreakSound(IPlayer byPlayer) => Break;
    }

    public abstract class BlockBehavior
    {
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }
    }

    public class BlockSelection { public BlockPos Position; }

    public class Block : CollectibleObject
    {
        public int BlockId;
        public VariantDictionary Variant = new();
        public IDictionary<string, CompositeTexture> Textures = new TextureDictionary(0);
        public IDictionary<string, CompositeTexture> TexturesInventory = new TextureDictionary(0);
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = [];
        public BlockSounds Sounds = new();
        public CompositeShape Shape = new();
        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public virtual void OnCollectTextures(ICoreAPI api, ITextureLocationDictionary textureDict)
        {
            foreach (CompositeTexture texture in Textures.Values.Concat(TexturesInventory.Values))
                if (texture?.Base != null) textureDict.AddTextureLocation(texture.Base);
        }

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));

        /// <summary>The base info is the block's code.</summary>
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => Code.ToString();

        public BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel) => [byPlayer.Facing];

        /// <summary>
        /// This stub refuses any block other than air (id 0) and checks nothing else, unlike the
        /// game, which checks the block's replaceability, land claims and behaviors.
        /// </summary>
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (world.BlockAccessor.GetBlock(blockSel.Position).BlockId != 0)
            {
                failureCode = "notreplaceable";
                return false;
            }
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position);
            return true;
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

        /// <summary>
        /// This stub skips the block behaviors and the drop multiplier and always drops one stack
        /// of the block itself, unlike the game, which runs the behaviors and takes its drops from
        /// GetDrops.
        /// </summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            world.SpawnItemEntity(new ItemStack(this), pos);
            world.BlockAccessor.SetBlock(0, pos);
        }
    }

    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        [JsonProperty("quantity")] public int StackSize = 1;
        [JsonIgnore] public ItemStack ResolvedItemStack;

        public virtual bool Resolve(GameWorld world)
        {
            CollectibleObject collectible = world.GetCollectible(Type, Code);
            ResolvedItemStack = collectible == null ? null : new ItemStack(collectible, StackSize);
            return collectible != null;
        }
    }

    public class CraftingRecipeIngredient : JsonItemStack
    {
        public string Name;
        public string[] AllowedVariants;
        public JsonItemStack ReturnedStack;
    }

    public class GridRecipe
    {
        public JsonItemStack RecipeOutput;
        public bool ShowInCreatedBy = true;
        public CraftingRecipeIngredient[] ResolvedIngredients;
    }
}

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        object this[string key] { get; set; }
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        void SetDouble(string key, double value);
        double GetDouble(string key, double defaultValue = 0);
        void SetString(string key, string value);
        string GetString(string key, string defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute Clone();
    }

    public class TreeAttribute : ITreeAttribute
    {
        private readonly SortedDictionary<string, object> values = new(StringComparer.Ordinal);
        public object this[string key] { get => values.GetValueOrDefault(key); set => values[key] = value; }
        private T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object value) ? (T)value : defaultValue;
        public void SetBool(string key, bool value) => values[key] = value;
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetInt(string key, int value) => values[key] = value;
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public void SetDouble(string key, double value) => values[key] = value;
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public void SetString(string key, string value) => values[key] = value;
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute Clone()
        {
            TreeAttribute copy = new();
            foreach (var entry in values) copy.values[entry.Key] = entry.Value is ITreeAttribute tree ? tree.Clone() : entry.Value;
            return copy;
        }

        public override bool Equals(object obj) => obj is TreeAttribute other && other.values.Count == values.Count &&
            values.All(entry => other.values.TryGetValue(entry.Key, out object value) && Equals(entry.Value, value));
        public override int GetHashCode() => values.Count;
    }
}
