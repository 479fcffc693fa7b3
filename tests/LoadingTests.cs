/*
 * Checks mod loading and asset patching. Startup registers the barrel block and block entity
 * classes. Once the assets have loaded, the three material definitions and the grid recipe are
 * expanded over the declared woods plus those read from the wood registry. Broken definitions or
 * recipes log an error and leave every asset as authored. A missing or malformed registry only
 * warns and falls back to the declared woods. Several tests start from a temporary copy of the
 * files, changed before startup.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using tanningbarrel.BlockEntities;
using tanningbarrel.Blocks;
using Vintagestory.API.Common;

namespace tanningbarrel.Tests;

public class LoadingTests
{
    /// <summary>
    /// These are the four assets that are marked as patched after a successful load. The last one
    /// is the grid recipe.
    /// </summary>
    private static readonly string[] PatchedAssets =
    [
        "tanningbarrel:blocktypes/tanningbarrel-material.json", "tanningbarrel:blocktypes/tanningbarrel-world-material.json",
        "tanningbarrel:blocktypes/tanningbarrel-world-material-sealed.json", "tanningbarrel:recipes/grid/tanningbarrel.json"
    ];

    /// <summary>
    /// Returns the wood variant of each held barrel made with the given metal, in the order the
    /// blocks were registered.
    /// </summary>
    private static string[] MaterialWoods(GameHost game, string metal = "tinbronze") =>
        game.Server.World.Blocks.Where(b => b.Code.Path.StartsWith("tanningbarrel-material-") && b.Variant["metal"] == metal).Select(b => b.Variant["wood"]).ToArray();

    [Fact]
    public void Start_RegistersTheBarrelClassesAndTheBlocksAreCreatedWithThem()
    {
        GameHost game = TestGame.WithBarrel();

        Block[] barrels = game.Server.World.Blocks.Where(b => b.Code.Domain == "tanningbarrel").ToArray();
        // The count is 6 held barrels (3 woods by 2 metals), plus 24 each for the placed and
        // sealed definitions, which matches the sealed count of 24 checked in the patching test.
        Assert.Equal(3 * 2 + 2 * 3 * 2 * 4, barrels.Length);
        Assert.All(barrels, b => Assert.IsType<BlockTanningBarrel>(b));
        // Only the placed definitions, whose codes contain "world", carry the block entity class.
        Assert.All(barrels.Where(b => b.Code.Path.Contains("world")), b => Assert.Equal("TanningBarrel", b.EntityClass));
        Assert.IsType<BETanningBarrel>(game.Server.World.GetBlockEntity(TestGame.Pos));
        Assert.IsType<BETanningBarrel>(game.Client.World.GetBlockEntity(TestGame.Pos));
    }

    [Fact]
    public void AssetsLoaded_PatchesEveryDefinitionAndTheRecipeWithDeclaredThenRegistryWoods()
    {
        GameHost game = TestGame.Start();

        Assert.Contains(game.Server.Logger.Lines, l => l.Message == "TanningBarrel: Prepared 3 wood types across all three material definitions and 1 crafting recipe(s)");
        // The declared maple comes first, followed by the registry woods not yet present.
        Assert.Equal(["maple", "oak", "birch"], MaterialWoods(game));
        Assert.Equal(24, game.Server.World.Blocks.Count(b => b.Code.Path.StartsWith("tanningbarrel-world-material-sealed-")));
        Assert.All(PatchedAssets, a => Assert.True(game.Assets.TryGet(new AssetLocation(a)).IsPatched));
    }

    [Fact]
    public void Crafting_TheGridRecipeYieldsOneBarrelPerWoodAndMetal()
    {
        GameHost game = TestGame.Start();

        // The outputs come in wood-major order: both metals for maple, then for oak, then for
        // birch.
        string[] outputs = game.Server.World.GridRecipes.Select(r => r.RecipeOutput.ResolvedItemStack.Collectible.Code.Path).ToArray();
        Assert.Equal(
            from wood in new[] { "maple", "oak", "birch" } from metal in new[] { "tinbronze", "iron" } select $"tanningbarrel-material-{wood}-{metal}",
            outputs);
    }

    [Fact]
    public void Names_EveryVariantIsCalledByTheLangEntryHeldAndPlaced()
    {
        GameHost game = TestGame.WithBarrel();

        Assert.All(game.Client.World.Blocks.OfType<BlockTanningBarrel>(), b => Assert.Equal("Tanning barrel", new ItemStack(b).GetName()));
        Assert.Equal("Tanning barrel", game.Client.World.GetBlock(TestGame.Pos).GetPlacedBlockName(game.Client.World, TestGame.Pos));
    }

    [Theory]
    [InlineData("missing definition", "Material definition missing")]
    [InlineData("invalid definition", "Invalid material definition")]
    [InlineData("wrong code", "Unexpected block code in tanningbarrel-world-material.json")]
    [InlineData("no wood group", "Wood variant group missing")]
    [InlineData("recipe without wood ingredient", "Expected named wood ingredient missing")]
    [InlineData("no matching recipe", "No material-specific barrel recipe found")]
    public void AssetsLoaded_AFailedCheckLogsAndLeavesEveryAssetAsAuthored(string broken, string error)
    {
        GameHost game = TestGame.Start(folder =>
        {
            // Each case breaks one file in the copied assets, so that exactly one check fails.
            string blocktypes = Path.Combine(folder, "assets/tanningbarrel/blocktypes/"), recipe = Path.Combine(folder, "assets/tanningbarrel/recipes/grid/tanningbarrel.json");
            void Edit(string file, string from, string to) => File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
            switch (broken)
            {
                case "missing definition": File.Delete(blocktypes + "tanningbarrel-world-material.json"); break;
                case "invalid definition": File.WriteAllText(blocktypes + "tanningbarrel-world-material-sealed.json", "{ \"code\": "); break;
                case "wrong code": Edit(blocktypes + "tanningbarrel-world-material.json", "\"code\": \"tanningbarrel-world-material\"", "\"code\": \"barrel\""); break;
                case "no wood group": Edit(blocktypes + "tanningbarrel-world-material-sealed.json", "\"code\": \"wood\"", "\"code\": \"timber\""); break;
                case "recipe without wood ingredient": Edit(recipe, "\"name\": \"wood\"", "\"name\": \"timber\""); break;
                // With maple fixed in the output code, no recipe output varies by wood, so no
                // recipe matches the material.
                case "no matching recipe": Edit(recipe, "{wood}-{metal}", "maple-{metal}"); break;
            }
        });

        Assert.Contains(game.Server.Logger.Lines, l => l.Level == "Error" && l.Message.Contains(error));
        Assert.DoesNotContain(game.Server.Logger.Lines, l => l.Message.Contains("Prepared"));
        // An asset that was deleted comes back as null, which counts as unpatched.
        Assert.All(PatchedAssets, a => Assert.False(game.Assets.TryGet(new AssetLocation(a))?.IsPatched ?? false));
        // Unpatched definitions declare only maple. Distinct is used because both metals yield
        // maple.
        Assert.Equal(["maple"], MaterialWoods(game).Distinct());
    }

    [Theory]
    [InlineData(null, "Wood properties unavailable; using declared woods")]
    [InlineData("{ \"variants\": [", "Could not parse wood registry")]
    [InlineData("{ \"variants\": { \"code\": \"oak\" } }", "Wood registry has no valid variants array; using declared woods")]
    public void AssetsLoaded_AMissingOrMalformedRegistryWarnsAndUsesTheDeclaredWoods(string registry, string warning)
    {
        GameHost game = TestGame.Start(folder =>
        {
            string file = Path.Combine(folder, "gamedata/game/worldproperties/block/wood.json");
            if (registry == null) File.Delete(file);
            else File.WriteAllText(file, registry);
        });

        Assert.Contains(game.Server.Logger.Lines, l => l.Level == "Warning" && l.Message.Contains(warning));
        // For both metals, only the declared maple remains.
        Assert.Equal(["maple"], MaterialWoods(game));
        Assert.Equal(["maple"], MaterialWoods(game, "iron"));
        // Even without the registry, the grid recipe is still patched.
        Assert.True(game.Assets.TryGet(new AssetLocation(PatchedAssets[3])).IsPatched);
    }

    [Fact]
    public void AssetsLoaded_RegistryEntriesThatAreNotObjectsOrWhoseCodeIsNoStringAreSkipped()
    {
        GameHost game = TestGame.Start(folder => File.WriteAllText(Path.Combine(folder, "gamedata/game/worldproperties/block/wood.json"),
            "{ \"variants\": [ \"pine\", { \"code\": 5 }, { \"CODE\": \"oak\" }, { \"code\": \" \" }, { \"code\": \"maple\" } ] }"));

        // The string "pine", the numeric code and the blank code are all skipped. The "CODE" entry
        // is still read, so the key is matched without regard to case. Because maple is already
        // declared, the registry's maple is not added a second time.
        Assert.Equal(["maple", "oak"], MaterialWoods(game));
    }
}
