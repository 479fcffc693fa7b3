// Stand-in for the host game's client and server API (network, dialogs, GUI composer, drawing, meshes, handbook
// components, lang): written from the mod's calls. It records what would be drawn and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using GameStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IClientNetworkAPI
    {
        void SendPacketClient(object packet);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
        void SendBlockEntityPacket(int x, int y, int z, object packet);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        IClientNetworkAPI Network { get; }
        GuiApi Gui { get; }
        ITesselatorAPI Tesselator { get; }
    }

    public interface ITexPositionSource { AssetLocation this[string textureCode] { get; } }
    public interface ITerrainMeshPool { void AddMeshData(MeshData data); }

    public interface ITesselatorAPI
    {
        void TesselateShape(string typeForLogging, Shape shape, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg, int generalGlowLevel = 0);
    }

    public class CustomMeshDataPartInt(int size) { public int[] Values = new int[size]; public int Count; }
    public class CustomMeshDataPartFloat(int size) { public float[] Values = new float[size]; public int Count; }

    public class MeshData
    {
        public readonly List<float> Xyz = new();
        public readonly List<AssetLocation> FaceTextures = new();
        public int GlowLevel;
        public CustomMeshDataPartInt CustomInts;
        public CustomMeshDataPartFloat CustomFloats;
        public int VerticesCount => Xyz.Count / 3;
        public int FlagsCount => VerticesCount;

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < Xyz.Count; i += 3) { Xyz[i] += x; Xyz[i + 1] += y; Xyz[i + 2] += z; }
            return this;
        }
    }

    public class ShapeFace { public string Texture; }
    public class ShapeElement { public double[] From, To; public Dictionary<string, ShapeFace> Faces = new(); }

    public class Shape
    {
        public ShapeElement[] Elements = [];

        public static Shape TryGet(ICoreAPI api, AssetLocation location)
        {
            IAsset asset = api.Assets.TryGet(location);
            return asset == null ? null : JsonConvert.DeserializeObject<Shape>(asset.ToText());
        }
    }

    public enum EnumDialogArea { None, LeftMiddle, RightMiddle, CenterMiddle }
    public enum ElementSizing { Fixed, FitToChildren }
    public enum EnumButtonStyle { Normal }
    public enum EnumPosFlag { RightMid, RightTop, RightBot, LeftMid, LeftTop, LeftBot }
    public enum EnumFloat { None, Inline }
    public enum EnumVerticalAlign { Top, Middle, Bottom }
    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);

    public static class GuiStyle
    {
        public const double ElementToDialogPadding = 20, DialogToScreenPadding = 10;
    }

    public class CairoFont { public static CairoFont WhiteDetailText() => new(); }

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPadding, fixedOffsetX, fixedOffsetY;
        public EnumDialogArea Alignment;
        public ElementSizing Sizing;
        public readonly List<ElementBounds> ChildBounds = new();
        public double InnerWidth => fixedWidth;
        public double InnerHeight => fixedHeight;
        public static ElementBounds Fill => new();
        public static ElementBounds Fixed(double x, double y, double width, double height) => Fixed(EnumDialogArea.None, x, y, width, height);
        public static ElementBounds Fixed(EnumDialogArea area, double x, double y, double width, double height) =>
            new() { Alignment = area, fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public ElementBounds WithFixedPadding(double padding) { fixedPadding = padding; return this; }
        public ElementBounds WithSizing(ElementSizing sizing) { Sizing = sizing; return this; }
        public ElementBounds WithChildren(params ElementBounds[] children) { ChildBounds.AddRange(children); return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds ForkBoundingParent(double left, double top, double right, double bottom) =>
            new ElementBounds { fixedX = fixedX - left, fixedY = fixedY - top, fixedWidth = fixedWidth + left + right, fixedHeight = fixedHeight + top + bottom }.WithChildren(this);
    }

    public static class ElementStdBounds
    {
        public const double SlotSize = 54;
        public static ElementBounds AutosizedMainDialog => new() { Alignment = EnumDialogArea.CenterMiddle, Sizing = ElementSizing.FitToChildren };
        public static ElementBounds SlotGrid(EnumDialogArea area, double x, double y, int columns, int rows) =>
            ElementBounds.Fixed(area, x, y, columns * SlotSize, rows * SlotSize);
    }

    public class GuiElement(ElementBounds bounds)
    {
        public readonly ElementBounds Bounds = bounds;
        /// <summary>
        /// This stub returns the value unscaled, unlike the game, which multiplies it by the GUI
        /// scale.
        /// </summary>
        public static double scaled(double value) => value;
        public static void fillWithPattern(ICoreClientAPI capi, Context ctx, AssetLocation texture, bool nearestScalingFiler, bool preserve, int alpha) =>
            ctx.Ops.Add($"pattern {texture} alpha {alpha}");
    }

    public class GuiElementDynamicText(string text, ElementBounds bounds) : GuiElement(bounds)
    {
        public string Text = text;
        /// <summary>
        /// This stub only stores the text and ignores autoHeight and the redraw flags, unlike the
        /// game, which also recomposes the element's text.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    /// <summary>Runs its draw delegate on a fresh recording context at compose and at each redraw.</summary>
    public class GuiElementCustomDraw(ElementBounds bounds, DrawDelegateWithBounds draw) : GuiElement(bounds)
    {
        public Context LastContext;
        public void Redraw() => draw(LastContext = new Context(), new ImageSurface(), Bounds);
    }

    public class GuiElementTextButton(string text, ActionConsumable onClick, ElementBounds bounds) : GuiElement(bounds)
    {
        public readonly string Text = text;
        public bool Click() => onClick();
    }

    public class GuiElementTitleBar(string text, Action onClose) : GuiElement(null)
    {
        public readonly string Text = text;
        public void Close() => onClose();
    }

    /// <summary>A click on a shown slot sends a move of the player's active hotbar stack into it.</summary>
    public class GuiElementItemSlotGrid(ICoreClientAPI capi, InventoryBase inventory, Action<object> sendPacket, int[] slotIndices, ElementBounds bounds) : GuiElement(bounds)
    {
        public readonly int[] SlotIndices = slotIndices;
        public bool Closed;

        /// <summary>
        /// A click here moves the player's active hotbar stack, unlike the game, where slot clicks
        /// work with the stack held on the mouse cursor.
        /// </summary>
        public void SlotClick(int slotId)
        {
            if (Closed || !SlotIndices.Contains(slotId)) return;
            int quantity = ((ClientApi)capi).Host.Player.ActiveHotbarSlot.StackSize;
            sendPacket(new InventoryPacket("move", inventory.InventoryID, InventoryNetworkUtil.MoveIntoSlot, InventoryNetworkUtil.MoveData(slotId, quantity)));
        }

        public void OnGuiClosed(ICoreClientAPI capi) => Closed = true;
    }

    /// <summary>Keeps its elements by key.</summary>
    public class GuiComposer(ICoreClientAPI capi, string dialogName, ElementBounds bounds)
    {
        public readonly Dictionary<string, GuiElement> Elements = new();
        public bool Composed, Disposed;

        private GuiComposer Add(GuiElement element, string key = null)
        {
            Elements[key ?? "element" + Elements.Count] = element;
            return this;
        }

        public GuiComposer AddShadedDialogBG(ElementBounds bounds) => Add(new GuiElement(bounds));
        public GuiComposer AddDialogTitleBar(string text, Action onClose) => Add(new GuiElementTitleBar(text, onClose), "titlebar");
        /// <summary>
        /// Here child bounds are not tracked, so later elements are not nested under these bounds,
        /// unlike the game, which pushes them as the parent of the elements added until
        /// EndChildElements.
        /// </summary>
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddInset(ElementBounds bounds) => Add(new GuiElement(bounds));
        public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key) => Add(new GuiElementCustomDraw(bounds, onDraw), key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key) => Add(new GuiElementDynamicText(text, bounds), key);
        public GuiComposer AddItemSlotGrid(InventoryBase inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key) =>
            Add(new GuiElementItemSlotGrid(capi, inventory, sendPacket, selectiveSlots, bounds), key);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style) => Add(new GuiElementTextButton(text, onClick, bounds));

        /// <summary>
        /// Compose here only runs the custom-draw delegates and sets a flag, unlike the game, which
        /// also calculates every element's bounds and composes each element.
        /// </summary>
        public GuiComposer Compose()
        {
            foreach (GuiElementCustomDraw draw in Elements.Values.OfType<GuiElementCustomDraw>()) draw.Redraw();
            Composed = true;
            return this;
        }

        public GuiElementDynamicText GetDynamicText(string key) => Elements.GetValueOrDefault(key) as GuiElementDynamicText;
        public GuiElementCustomDraw GetCustomDraw(string key) => Elements.GetValueOrDefault(key) as GuiElementCustomDraw;
        public GuiElementItemSlotGrid GetSlotGrid(string key) => Elements.GetValueOrDefault(key) as GuiElementItemSlotGrid;
        public void Dispose() => Disposed = true;
    }

    /// <summary>The client's open dialogs and the screen positions they claim.</summary>
    public class GuiApi(ICoreClientAPI capi)
    {
        public readonly List<GuiDialog> OpenedDialogs = new();
        public readonly HashSet<(string Code, EnumPosFlag Pos)> OccupiedPositions = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(capi, dialogName, bounds);
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        private bool opened;
        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public GuiComposer SingleComposer { get; set; }
        public virtual double DrawOrder => 0.1;
        public event Action OnClosed;
        public bool IsOpened() => opened;

        public bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            capi.Gui.OpenedDialogs.Add(this);
            OnGuiOpened();
            return true;
        }

        public bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedDialogs.Remove(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnRenderGUI(float deltaTime) { }
        public void Dispose() => SingleComposer?.Dispose();

        public EnumPosFlag GetFreePos(string code) =>
            Enum.GetValues<EnumPosFlag>().FirstOrDefault(pos => !capi.Gui.OccupiedPositions.Contains((code, pos)));
        public void OccupyPos(string code, EnumPosFlag pos) => capi.Gui.OccupiedPositions.Add((code, pos));
        public void FreePos(string code, EnumPosFlag pos) => capi.Gui.OccupiedPositions.Remove((code, pos));
        public static bool IsRight(EnumPosFlag pos) => pos is EnumPosFlag.RightMid or EnumPosFlag.RightTop or EnumPosFlag.RightBot;
    }

    /// <summary>Plays its sounds on open and close; closing also closes the inventory on the server.</summary>
    public abstract class GuiDialogBlockEntity : GuiDialog
    {
        public readonly string DialogTitle;
        public readonly InventoryBase Inventory;
        public readonly BlockPos BlockEntityPosition;
        public SoundAttributes OpenSound, CloseSound;

        protected GuiDialogBlockEntity(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(capi)
        {
            DialogTitle = dialogTitle;
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
        }

        public override void OnGuiOpened() => capi.World.PlaySoundAt(OpenSound?.Location, BlockEntityPosition, 0, null);

        public override void OnGuiClosed()
        {
            capi.Network.SendPacketClient(Inventory.Close(((ClientApi)capi).Host.Player));
            capi.Network.SendBlockEntityPacket(BlockEntityPosition, 1001);
            capi.World.PlaySoundAt(CloseSound?.Location, BlockEntityPosition, 0, null);
        }
    }

    public abstract class RichTextComponentBase(ICoreClientAPI capi)
    {
        public EnumVerticalAlign VerticalAlign;
        public double PaddingLeft, PaddingRight;
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    public class RichTextComponent(ICoreClientAPI capi, string displayText, CairoFont font) : RichTextComponentBase(capi)
    {
        public readonly string DisplayText = displayText;
    }

    public class ClearFloatTextComponent(ICoreClientAPI capi) : RichTextComponentBase(capi) { }

    public class SlideshowItemstackTextComponent(ICoreClientAPI capi, ItemStack[] itemstacks, double unscaledSize, EnumFloat floatType, Action<ItemStack> onStackClicked = null) : RichTextComponentBase(capi)
    {
        public readonly ItemStack[] Itemstacks = itemstacks;
        public Func<ItemStack> overrideCurrentItemStack;
        public bool ShowStackSize;
        public ItemStack CurrentStack => overrideCurrentItemStack != null ? overrideCurrentItemStack() : Itemstacks.FirstOrDefault();
        public void Click() => onStackClicked?.Invoke(CurrentStack);
    }

    public record ShownGridRecipe(GridRecipe Recipe);

    /// <summary>Shows one recipe at a time; ShowNext moves on as the game's timer would.</summary>
    public class SlideshowGridRecipeTextComponent(ICoreClientAPI capi, GridRecipe[] gridrecipes, double unscaledSize, EnumFloat floatType, Action<ItemStack> onStackClicked = null) : RichTextComponentBase(capi)
    {
        public readonly GridRecipe[] GridRecipes = gridrecipes;
        private int shown;
        public ShownGridRecipe CurrentVisibleRecipe => GridRecipes.Length == 0 ? null : new(GridRecipes[shown]);
        public ItemStack GenerateCurrentVisibleOutputStack() => CurrentVisibleRecipe?.Recipe.RecipeOutput.ResolvedItemStack;
        public void ShowNext() => shown = (shown + 1) % GridRecipes.Length;
        public void Click(ItemStack stack) => onStackClicked?.Invoke(stack);
    }
}

namespace Vintagestory.API.Server
{
    public interface IServerPlayer : IPlayer { }

    public interface IServerNetworkAPI
    {
        void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
    }

    public interface ICoreServerAPI : ICoreAPI { IServerNetworkAPI Network { get; } }
}

namespace Vintagestory.API.Config
{
    /// <summary>Every domain's lang/en.json; keys outside the game domain are prefixed with their domain.</summary>
    public static class Lang
    {
        private static readonly Dictionary<string, string> entries = new();

        public static void Load(IAssetManager assets)
        {
            foreach (AssetLocation location in assets.GetLocations("lang/en.json"))
                foreach (JProperty entry in JObject.Parse(assets.TryGet(location).ToText()).Properties())
                    entries[location.Domain == "game" ? entry.Name : location.Domain + ":" + entry.Name] = (string)entry.Value;
        }

        public static string Get(string key, params object[] args) =>
            entries.TryGetValue(key.StartsWith("game:") ? key[5..] : key, out string text) ? string.Format(text, args) : key;
    }
}

namespace Cairo
{
    public class Matrix
    {
        public double Xx = 1, Yy = 1;
        public void Scale(double sx, double sy) { Xx *= sx; Yy *= sy; }
    }

    public class ImageSurface { }

    /// <summary>Records what is drawn on it.</summary>
    public class Context
    {
        public readonly List<string> Ops = new();
        private readonly Stack<Matrix> saved = new();
        private Matrix matrix = new();
        public Matrix Matrix
        {
            get => new() { Xx = matrix.Xx, Yy = matrix.Yy };
            set { matrix = value; Ops.Add($"matrix {value.Xx} {value.Yy}"); }
        }
        /// <summary>
        /// Save and Restore here keep only the two scale factors of the matrix, unlike Cairo, which
        /// saves and restores the whole drawing state, such as source, line width and clip.
        /// </summary>
        public void Save() => saved.Push(Matrix);
        public void Restore() => matrix = saved.Pop();
        public void Rectangle(double x, double y, double width, double height) => Ops.Add($"rectangle {x} {y} {width} {height}");
    }
}
