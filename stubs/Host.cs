// Stand-in for the host game itself: a small in-process server and client that load a mod from its folder
// (modinfo.json, its assembly, assets/) and the stand-in game data, and play a player's actions through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GameStandIn
{
    public abstract class SideApi : ICoreAPI
    {
        public GameHost Host;
        public GameWorld World;
        public Logger Logger;
        public readonly Dictionary<string, Type> BlockClasses = new(), BlockEntityClasses = new();
        public abstract EnumAppSide Side { get; }
        IWorldAccessor ICoreAPI.World => World;
        ILogger ICoreAPI.Logger => Logger;
        public IAssetManager Assets => Host.Assets;
        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => BlockEntityClasses[className] = blockEntityType;
    }

    public class ServerApi : SideApi, ICoreServerAPI, IServerNetworkAPI
    {
        public override EnumAppSide Side => EnumAppSide.Server;
        public IServerNetworkAPI Network => this;
        /// <summary>
        /// The player argument is ignored, and the data goes straight to the client's block entity
        /// in the same process instead of being sent over the network to that player.
        /// </summary>
        public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null) =>
            Host.Client.World.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data);
    }

    public class ClientApi : SideApi, ICoreClientAPI, IClientNetworkAPI
    {
        public ClientApi() { Gui = new GuiApi(this); Handbook = new Handbook(this); }
        public override EnumAppSide Side => EnumAppSide.Client;
        public IClientNetworkAPI Network => this;
        public GuiApi Gui { get; }
        public ITesselatorAPI Tesselator { get; } = new Tesselator();
        public readonly Handbook Handbook;
        public readonly HashSet<AssetLocation> TextureLocations = new();

        /// <summary>Opens or closes the server's copy of the inventory for the player.</summary>
        public void SendPacketClient(object packet)
        {
            // Only inventory packets are understood here: any other packet fails this cast, and a
            // kind other than "open" closes the inventory. The game's client sends any packet to
            // the server.
            InventoryPacket inventoryPacket = (InventoryPacket)packet;
            InventoryBase inventory = Host.Server.World.FindInventory(inventoryPacket.InventoryId);
            if (inventory == null) return;
            if (inventoryPacket.Kind == "open") Host.Player.OpenInventory(inventory);
            else Host.Player.CloseInventory(inventory);
        }

        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null) =>
            Host.Server.World.GetBlockEntity(pos)?.OnReceivedClientPacket(Host.Player, packetId, data);

        public void SendBlockEntityPacket(int x, int y, int z, object packet)
        {
            InventoryPacket inventoryPacket = (InventoryPacket)packet;
            SendBlockEntityPacket(new BlockPos(x, y, z), inventoryPacket.PacketId, inventoryPacket.Data);
        }
    }

    public class MeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new();
        public void AddMeshData(MeshData data) => Meshes.Add(data);
    }

    /// <summary>Four vertices a face, in block units, turned about the block's centre by the Y rotation.</summary>
    public class Tesselator : ITesselatorAPI
    {
        // Corners of each face as indexes into { x0, y0, z0, x1, y1, z1 }.
        private static readonly Dictionary<string, int[]> FaceCorners = new()
        {
            ["up"] = [0, 4, 2, 3, 4, 2, 3, 4, 5, 0, 4, 5], ["down"] = [0, 1, 2, 3, 1, 2, 3, 1, 5, 0, 1, 5],
            ["north"] = [0, 1, 2, 3, 1, 2, 3, 4, 2, 0, 4, 2], ["south"] = [0, 1, 5, 3, 1, 5, 3, 4, 5, 0, 4, 5],
            ["east"] = [3, 1, 2, 3, 1, 5, 3, 4, 5, 3, 4, 2], ["west"] = [0, 1, 2, 0, 1, 5, 0, 4, 5, 0, 4, 2]
        };

        /// <summary>
        /// Only the Y angle of meshRotationDeg turns the vertices, and each face gets just its four
        /// corner positions. The X and Z angles and each element's own rotation are ignored, and no
        /// texture coordinates or indices are made, unlike the game's tesselator.
        /// </summary>
        public void TesselateShape(string typeForLogging, Shape shape, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg, int generalGlowLevel = 0)
        {
            modeldata = new MeshData { GlowLevel = generalGlowLevel };
            double angle = meshRotationDeg.Y * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
            foreach (ShapeElement element in shape.Elements)
            {
                double[] box = [.. element.From, .. element.To];
                foreach ((string face, ShapeFace faceData) in element.Faces)
                {
                    modeldata.FaceTextures.Add(texSource[faceData.Texture?.TrimStart('#') ?? face]);
                    int[] corners = FaceCorners[face];
                    for (int i = 0; i < corners.Length; i += 3)
                    {
                        double x = box[corners[i]] / 16 - 0.5, z = box[corners[i + 2]] / 16 - 0.5;
                        modeldata.Xyz.AddRange([(float)(x * cos - z * sin + 0.5), (float)(box[corners[i + 1]] / 16), (float)(x * sin + z * cos + 0.5)]);
                    }
                }
            }
        }
    }

    public class TextureAtlas(HashSet<AssetLocation> locations) : ITextureLocationDictionary
    {
        public void AddTextureLocation(AssetLocation location) => locations.Add(location);
    }

    /// <summary>
    /// The client's handbook: the listed stacks, the page a stack leads to, and a page composed for a stack
    /// (created-by grid slideshow, spacer, output, quantity; then "stored in" with the liquids a container holds).
    /// </summary>
    public class Handbook(ClientApi capi)
    {
        public readonly List<string> OpenedPages = new();

        public List<ItemStack> Stacks() =>
            capi.World.Items.Cast<CollectibleObject>().Concat(capi.World.Blocks.Skip(1)).SelectMany(c => c.GetHandBookStacks(capi)).ToList();

        public string PageCodeFor(ItemStack stack) => stack.Collectible is IHandBookPageCodeProvider provider
            ? provider.HandbookPageCodeForStack(capi.World, stack) : GuiHandbookItemStackPage.PageCodeForStack(stack);

        public List<RichTextComponentBase> ComposePage(ItemStack stack)
        {
            ItemStack[] allStacks = Stacks().ToArray();
            List<RichTextComponentBase> components = new();
            bool haveText = false;
            GridRecipe[] createdBy = capi.World.GridRecipes.Where(r => r.ShowInCreatedBy && stack.Equals(capi.World, r.RecipeOutput.ResolvedItemStack)).ToArray();
            if (createdBy.Length > 0)
            {
                CollectibleBehaviorHandbookTextAndExtraInfo.AddHeading(components, capi, "handbook-createdby", ref haveText);
                components.Add(new SlideshowGridRecipeTextComponent(capi, createdBy, 40, EnumFloat.Inline, OpenPageFor));
                components.Add(new ClearFloatTextComponent(capi));
                components.Add(new SlideshowItemstackTextComponent(capi, [stack], 40, EnumFloat.Inline, OpenPageFor));
                components.Add(new SlideshowItemstackTextComponent(capi, new ItemStack[1], 40, EnumFloat.Inline, OpenPageFor));
            }
            ItemStack[] liquids = allStacks.Where(s => BlockLiquidContainerBase.GetContainableProps(s) != null).ToArray();
            if (stack.Collectible is BlockLiquidContainerBase && liquids.Length > 0)
            {
                CollectibleBehaviorHandbookTextAndExtraInfo.AddHeading(components, capi, "handbook-storedin", ref haveText);
                foreach (ItemStack liquid in liquids) components.Add(new SlideshowItemstackTextComponent(capi, [liquid], 40, EnumFloat.Inline, OpenPageFor));
            }
            (stack.Collectible as ICustomHandbookPageContent)?.OnHandbookPageComposed(components, new ItemSlot(null) { Itemstack = stack }, capi, allStacks,
                pageCode => { OpenedPages.Add(pageCode); return true; });
            return components;
        }

        private void OpenPageFor(ItemStack stack) => OpenedPages.Add(PageCodeFor(stack));
    }

    /// <summary>The stand-in game: a server and a client side in one process, one player, one calendar.</summary>
    public class GameHost
    {
        public readonly string ModFolder;
        public readonly AssetManager Assets;
        public readonly ServerApi Server = new();
        public readonly ClientApi Client = new();
        public readonly Calendar Calendar = new();
        public readonly ClaimRegistry Claims = new();
        public readonly Player Player = new("player1");

        /// <summary>modFolder holds modinfo.json, the mod's assembly and assets/; gameDataFolder and the extra folders hold domain folders.</summary>
        public GameHost(string modFolder, string gameDataFolder, params string[] extraAssetFolders)
        {
            ModFolder = modFolder;
            Assets = new AssetManager(new[] { gameDataFolder, Path.Combine(modFolder, "assets") }.Concat(extraAssetFolders));
            foreach (SideApi side in new SideApi[] { Server, Client })
            {
                side.Host = this;
                side.World = new GameWorld(side);
                side.Logger = new Logger(side.Side.ToString());
            }
        }

        /// <summary>Loads the mod: its systems start on both sides, then each side loads what the (patched) assets hold.</summary>
        public GameHost Start()
        {
            string modId = (string)JObject.Parse(File.ReadAllText(Path.Combine(ModFolder, "modinfo.json")))["modid"];
            // A mod's assembly is loaded once per process and then shared by every game started in it.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == modId)
                ?? Assembly.LoadFrom(Path.Combine(ModFolder, modId + ".dll"));
            Lang.Load(Assets);
            foreach (SideApi side in new SideApi[] { Server, Client })
            {
                // Only Start and AssetsLoaded run, on every mod system for both sides. The game
                // also asks each system's ShouldLoad for the side and calls StartPre and
                // StartServerSide or StartClientSide, none of which run here.
                List<ModSystem> systems = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract)
                    .Select(t => (ModSystem)Activator.CreateInstance(t)).OrderBy(s => s.ExecuteOrder()).ToList();
                systems.ForEach(s => s.Start(side));
                systems.ForEach(s => s.AssetsLoaded(side));
                Load(side);
            }
            return this;
        }

        private void Load(SideApi side)
        {
            GameWorld world = side.World;
            world.Blocks.Add(new Block { Code = new AssetLocation("game", "air") });
            foreach ((JObject json, string domain, VariantDictionary variant, string code) in Expand("itemtypes/"))
            {
                Item item = new();
                Fill(item, json, domain, code);
                world.Items.Add(item);
            }
            foreach ((JObject json, string domain, VariantDictionary variant, string code) in Expand("blocktypes/"))
            {
                Block block = (Block)Activator.CreateInstance(json["class"] == null ? typeof(Block) : side.BlockClasses[(string)json["class"]]);
                Fill(block, json, domain, code);
                block.BlockId = world.Blocks.Count;
                block.Variant = variant;
                block.EntityClass = (string)json["entityClass"];
                block.Textures = Textures(json["textures"], domain);
                block.TexturesInventory = Textures(json["texturesInventory"], domain);
                block.Shape = json["shape"]?.ToObject<CompositeShape>(Serializer(domain)) ?? new CompositeShape();
                block.Sounds = json["sounds"]?.ToObject<BlockSounds>(Serializer(domain)) ?? new BlockSounds();
                world.Blocks.Add(block);
            }
            foreach ((JToken token, string domain) in Files("recipes/barrel/"))
            {
                BarrelRecipe recipe = token.ToObject<BarrelRecipe>(Serializer(domain));
                foreach (BarrelRecipeIngredient ingredient in recipe.Ingredients) ingredient.Resolve(world);
                if (recipe.Output.Resolve(world)) world.BarrelRecipes.Add(recipe);
            }
            foreach ((JToken token, string domain) in Files("recipes/grid/")) world.GridRecipes.AddRange(GridRecipes((JObject)token, domain, world));
            foreach (CollectibleObject collectible in world.Items.Cast<CollectibleObject>().Concat(world.Blocks)) collectible.OnLoaded(side);
            if (side is not ClientApi client) return;
            TextureAtlas atlas = new(client.TextureLocations);
            foreach (Block block in world.Blocks) block.OnCollectTextures(client, atlas);
        }

        /// <summary>One grid recipe per combination of the named ingredients' allowed variants.</summary>
        private static IEnumerable<GridRecipe> GridRecipes(JObject json, string domain, GameWorld world)
        {
            // The recipe's ingredient pattern and grid size are not read, so each recipe only
            // lists its ingredients, unlike a grid recipe in the game.
            Dictionary<string, CraftingRecipeIngredient> ingredients = json["ingredients"].ToObject<Dictionary<string, CraftingRecipeIngredient>>(Serializer(domain));
            JsonItemStack output = json["output"].ToObject<JsonItemStack>(Serializer(domain));
            var named = ingredients.Values.Where(i => i.Name != null).Select(i => (i.Name, i.AllowedVariants ?? [])).ToList();
            foreach (List<(string Name, string State)> combination in Combine(named))
            {
                string outputCode = output.Code.ToString();
                foreach ((string name, string state) in combination) outputCode = outputCode.Replace("{" + name + "}", state);
                GridRecipe recipe = new()
                {
                    RecipeOutput = new JsonItemStack { Type = output.Type, Code = new AssetLocation(outputCode), StackSize = output.StackSize },
                    ResolvedIngredients = ingredients.Values.Select(i => new CraftingRecipeIngredient
                    {
                        Type = i.Type, StackSize = i.StackSize, Name = i.Name, ReturnedStack = i.ReturnedStack,
                        Code = new AssetLocation(i.Code.Domain, i.Name == null ? i.Code.Path : i.Code.Path.Replace("*", combination.First(c => c.Name == i.Name).State))
                    }).ToArray()
                };
                foreach (CraftingRecipeIngredient ingredient in recipe.ResolvedIngredients) { ingredient.Resolve(world); ingredient.ReturnedStack?.Resolve(world); }
                if (recipe.RecipeOutput.Resolve(world)) yield return recipe;
            }
        }

        private static JsonSerializer Serializer(string domain) => JsonSerializer.Create(JsonObject.Settings(domain));

        private static IDictionary<string, CompositeTexture> Textures(JToken json, string domain)
        {
            TextureDictionary textures = new(0);
            foreach (JProperty entry in (json as JObject)?.Properties() ?? [])
                textures.Add(entry.Name, entry.Value.ToObject<CompositeTexture>(Serializer(domain)));
            return textures;
        }

        private static void Fill(CollectibleObject collectible, JObject json, string domain, string code)
        {
            collectible.Code = new AssetLocation(domain, code);
            collectible.Attributes = new JsonObject(json["attributes"]);
            collectible.MaxStackSize = (int?)json["maxstacksize"] ?? 64;
            collectible.TransitionableProps = json["transitionableProps"]?.ToObject<TransitionableProperties[]>();
        }

        /// <summary>Each JSON file under the path, or each entry where a file holds an array; a broken file is logged and skipped.</summary>
        private IEnumerable<(JToken Token, string Domain)> Files(string path)
        {
            foreach (AssetLocation location in Assets.GetLocations(path).Where(l => l.Path.EndsWith(".json")))
            {
                JToken token;
                try { token = JToken.Parse(Assets.TryGet(location).ToText()); }
                catch (JsonException e) { Server.Logger.Error("Could not load {0}: {1}", location, e.Message); continue; }
                foreach (JToken entry in token is JArray array ? array : new JArray(token)) yield return (entry, location.Domain);
            }
        }

        /// <summary>
        /// Each type's variants: the states of its groups combined in order give code-state1-state2..., and each
        /// "...ByType" property takes the first entry whose key (with * wildcards) fits that code.
        /// </summary>
        private IEnumerable<(JObject Json, string Domain, VariantDictionary Variant, string Code)> Expand(string path)
        {
            foreach ((JToken token, string domain) in Files(path))
            {
                // Groups are always multiplied together. The combine modes and the skipVariants
                // and allowedVariants lists that the game reads for variant groups are not looked
                // at.
                var groups = (token["variantgroups"] as JArray ?? []).Select(g => ((string)g["code"], g["states"].ToObject<string[]>())).ToList();
                foreach (List<(string Name, string State)> combination in Combine(groups))
                {
                    string code = string.Join("-", combination.Select(c => c.State).Prepend((string)token["code"]));
                    JObject json = (JObject)token.DeepClone();
                    foreach (JProperty byType in json.Properties().Where(p => p.Name.EndsWith("ByType")).ToList())
                        json[byType.Name[..^6]] = ((JObject)byType.Value).Properties().FirstOrDefault(p => Wildcard.Match(p.Name, code))?.Value;
                    VariantDictionary variant = new();
                    foreach ((string name, string state) in combination) variant.Add(name, state);
                    yield return (json, domain, variant, code);
                }
            }
        }

        private static List<List<(string Name, string State)>> Combine(IEnumerable<(string Name, string[] States)> groups)
        {
            List<List<(string Name, string State)>> result = [[]];
            foreach ((string name, string[] states) in groups)
                result = result.SelectMany(prefix => states.Select(state => new List<(string Name, string State)>(prefix) { (name, state) })).ToList();
            return result;
        }

        public ItemStack Stack(string code, int size = 1, EnumItemClass type = EnumItemClass.Item) =>
            new(Server.World.GetCollectible(type, new AssetLocation(code)), size);

        /// <summary>Puts the stack in the player's active hotbar slot.</summary>
        public void Give(ItemStack stack) => Player.ActiveHotbarSlot.Itemstack = stack;

        /// <summary>Places the held stack at pos (null: nothing selected); returns the failure code, or null on success.</summary>
        public string Place(BlockPos pos)
        {
            string failureCode = null;
            ItemStack held = Player.ActiveHotbarSlot.Itemstack;
            Block block = (Block)held.Collectible;
            if (!block.TryPlaceBlock(Server.World, Player, held, pos == null ? null : new BlockSelection { Position = pos }, ref failureCode)) return failureCode ?? "";
            Player.ActiveHotbarSlot.TakeOut(1);
            return null;
        }

        /// <summary>The right click runs on the client, then on the server; returns the server's answer.</summary>
        public bool RightClick(BlockPos pos)
        {
            BlockSelection selection = new() { Position = pos };
            Client.World.GetBlock(pos).OnBlockInteractStart(Client.World, Player, selection);
            return Server.World.GetBlock(pos).OnBlockInteractStart(Server.World, Player, selection);
        }

        public void Break(BlockPos pos) => Server.World.GetBlock(pos).OnBlockBroken(Server.World, pos, Player);

        public string Info(BlockPos pos) => Client.World.GetBlock(pos).GetPlacedBlockInfo(Client.World, pos, Player);

        /// <summary>Lets game time pass and runs the tick listeners of both sides.</summary>
        public void AdvanceHours(double hours)
        {
            Calendar.TotalHours += hours;
            // Each listener runs once with a fixed 3, however many hours pass. The game calls a
            // listener at each of its intervals with the time that has passed.
            foreach (SideApi side in new SideApi[] { Server, Client })
                foreach ((BlockEntity owner, Action<float> onTick) in side.World.TickListeners.ToList()) onTick(3);
        }

        /// <summary>One client frame: every open dialog renders.</summary>
        public void RenderFrame(float deltaTime)
        {
            foreach (GuiDialog dialog in Client.Gui.OpenedDialogs.ToList()) dialog.OnRenderGUI(deltaTime);
        }

        /// <summary>Unloads the block entity at pos and loads it again from its saved tree, as a chunk reload would.</summary>
        public void Reload(BlockPos pos)
        {
            BlockEntity old = Server.World.GetBlockEntity(pos);
            Vintagestory.API.Datastructures.TreeAttribute tree = new();
            old.ToTreeAttributes(tree);
            old.OnBlockUnloaded();
            BlockEntity loaded = (BlockEntity)Activator.CreateInstance(old.GetType());
            loaded.Block = old.Block;
            loaded.FromTreeAttributes(tree, Server.World);
            Server.World.BlockEntities[pos] = loaded;
            loaded.Initialize(Server);
            loaded.MarkDirty(true);
        }
    }
}
