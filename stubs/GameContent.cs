// Stand-in for the host game's content API (liquid containers, barrel recipes, handbook hooks): written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WaterTightContainableProps
    {
        public bool Containable;
        public float ItemsPerLitre = 1;
        public CompositeTexture Texture;
        public int GlowLevel;
    }

    public class BlockLiquidContainerBase : Block
    {
        public virtual bool AllowHeldLiquidTransfer => true;
        public virtual int GetContainerSlotId(BlockPos pos) => 0;
        public virtual int GetContainerSlotId(ItemStack containerStack) => 0;

        /// <summary>The collectible's "waterTightContainerProps" attribute, or null.</summary>
        public static WaterTightContainableProps GetContainableProps(ItemStack stack) =>
            stack?.Collectible.Attributes["waterTightContainerProps"].AsObject<WaterTightContainableProps>(null, stack.Collectible.Code.Domain);

        /// <summary>Moves up to the desired litres of the same liquid into the container slot; returns the items moved.</summary>
        public virtual int TryPutLiquid(BlockPos pos, ItemStack liquidStack, float desiredLitres)
        {
            WaterTightContainableProps props = GetContainableProps(liquidStack);
            if (props == null || api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer container) return 0;
            ItemSlot slot = container.Inventory[GetContainerSlotId(pos)];
            if (!slot.Empty && !slot.Itemstack.Equals(api.World, liquidStack)) return 0;
            int moved = Math.Min(Math.Min((int)(desiredLitres * props.ItemsPerLitre), liquidStack.StackSize), slot.GetRemainingSlotSpace(liquidStack));
            if (moved <= 0) return 0;
            if (slot.Empty) { slot.Itemstack = liquidStack.Clone(); slot.Itemstack.StackSize = moved; }
            else slot.Itemstack.StackSize += moved;
            slot.MarkDirty();
            return moved;
        }

        /// <summary>A held liquid is poured in on the server; anything else is not handled here.</summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            WaterTightContainableProps props = GetContainableProps(hand.Itemstack);
            if (props == null) return false;
            if (world.Side == EnumAppSide.Server)
            {
                int moved = TryPutLiquid(blockSel.Position, hand.Itemstack, hand.StackSize / props.ItemsPerLitre);
                if (moved > 0) { hand.TakeOut(moved); hand.MarkDirty(); }
            }
            return true;
        }
    }

    /// <summary>Holds only liquids, up to its capacity in litres.</summary>
    public class ItemSlotLiquidOnly(InventoryBase inventory, float capacityLitres) : ItemSlot(inventory)
    {
        public float CapacityLitres = capacityLitres;
        public override bool CanHold(ItemSlot sourceSlot) => BlockLiquidContainerBase.GetContainableProps(sourceSlot.Itemstack) != null;
        public override int GetRemainingSlotSpace(ItemStack forStack) =>
            (int)(CapacityLitres * (BlockLiquidContainerBase.GetContainableProps(forStack)?.ItemsPerLitre ?? 0)) - StackSize;
    }

    public abstract class BlockEntityLiquidContainer : BlockEntityContainer
    {
        protected InventoryGeneric inventory;
        public override InventoryBase Inventory => inventory;
    }

    public class BarrelRecipeIngredient : JsonItemStack
    {
        public float Litres = -1;
        public float? ConsumeLitres;
        public int? ConsumeQuantity;
        [JsonIgnore] public int Quantity { get => StackSize; set => StackSize = value; }

        /// <summary>Same class and a code that fits the ingredient's code, where * stands for any text.</summary>
        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true) =>
            inputStack != null && inputStack.Class == Type && inputStack.Collectible.Code.Domain == Code.Domain &&
            Wildcard.Match(Code.Path, inputStack.Collectible.Code.Path) && (!checkStacksize || inputStack.StackSize >= Quantity);

        public override bool Resolve(GameWorld world)
        {
            if (Litres < 0) return true;
            float itemsPerLitre = BlockLiquidContainerBase.GetContainableProps(new ItemStack(world.GetCollectible(Type, Code)))?.ItemsPerLitre ?? 1;
            Quantity = (int)(Litres * itemsPerLitre);
            if (ConsumeLitres != null) ConsumeQuantity = (int)(ConsumeLitres * itemsPerLitre);
            return true;
        }
    }

    public class BarrelOutputStack : JsonItemStack
    {
        public float Litres = -1;

        /// <summary>A liquid output is sized from its litres.</summary>
        public override bool Resolve(GameWorld world)
        {
            if (!base.Resolve(world) || Litres < 0) return ResolvedItemStack != null;
            StackSize = ResolvedItemStack.StackSize = (int)(Litres * BlockLiquidContainerBase.GetContainableProps(ResolvedItemStack).ItemsPerLitre);
            return true;
        }
    }

    public class BarrelRecipe
    {
        public string Code;
        public bool Enabled = true;
        public double SealHours;
        public BarrelRecipeIngredient[] Ingredients;
        public BarrelOutputStack Output;

        public bool Matches(IPlayer forPlayer, ItemSlot[] inputSlots, out int outputStackSize) => Matches(inputSlots, out outputStackSize);

        /// <summary>
        /// Every ingredient takes one filled slot; the solids set how many times the recipe runs (each a whole
        /// multiple of its quantity), and each liquid must hold exactly that many times its quantity.
        /// </summary>
        public bool Matches(ItemSlot[] inputSlots, out int outputStackSize)
        {
            outputStackSize = 0;
            List<ItemSlot> filled = inputSlots.Where(slot => !slot.Empty).ToList();
            if (filled.Count != Ingredients.Length) return false;
            int times = 0;
            foreach (BarrelRecipeIngredient ingredient in Ingredients.OrderBy(ingredient => ingredient.Litres >= 0))
            {
                ItemSlot slot = filled.FirstOrDefault(s => ingredient.SatisfiesAsIngredient(s.Itemstack, false));
                if (slot == null || slot.StackSize % ingredient.Quantity != 0) return false;
                filled.Remove(slot);
                int slotTimes = slot.StackSize / ingredient.Quantity;
                if (times == 0) times = slotTimes;
                else if (slotTimes != times) return false;
            }
            outputStackSize = times * Output.StackSize;
            return times > 0;
        }
    }

    public static class ApiAdditions
    {
        public static List<BarrelRecipe> GetBarrelRecipes(this ICoreAPI api) => ((GameWorld)api.World).BarrelRecipes;
    }

    /// <summary>Hands the given texture out for every texture code of a shape.</summary>
    public class ContainerTextureSource(ICoreClientAPI capi, ItemStack forContents, CompositeTexture contentTexture) : ITexPositionSource
    {
        /// <summary>
        /// Every texture code gets the content texture's base location, whereas the game's texture
        /// source gives an atlas position for a code.
        /// </summary>
        public AssetLocation this[string textureCode] => contentTexture.Base;
    }

    public interface ICustomHandbookPageContent
    {
        void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor);
    }

    public interface IHandBookPageCodeProvider
    {
        string HandbookPageCodeForStack(IWorldAccessor world, ItemStack stack);
    }

    public static class GuiHandbookItemStackPage
    {
        public static string PageCodeForStack(ItemStack stack) => "handbook-" + stack.Class.ToString().ToLowerInvariant() + "-" + stack.Collectible.Code;
    }

    public static class CollectibleBehaviorHandbookTextAndExtraInfo
    {
        /// <summary>Adds the heading text of the lang key, after a line break where text is already there.</summary>
        public static void AddHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, string headingTextCode, ref bool haveText)
        {
            if (haveText) components.Add(new ClearFloatTextComponent(capi));
            haveText = true;
            components.Add(new RichTextComponent(capi, Lang.Get(headingTextCode) + "\n", CairoFont.WhiteDetailText()));
        }
    }
}

namespace GameStandIn
{
    public static class Wildcard
    {
        public static bool Match(string pattern, string text) =>
            System.Text.RegularExpressions.Regex.IsMatch(text, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$");
    }
}
