/*
 * Checks the barrel blocks through the same test host. It covers the texture lookup for each wood
 * across asset domains, placing a held material barrel as a world block that faces the player, the
 * failure code of each refused placement, breaking and its drops, and the info text of a placed
 * barrel. Most tests start from a host with a barrel already at TestGame.Pos. The texture, failure
 * and base-text tests start the host themselves, and two of them pass an extra asset folder
 * written to a temporary directory.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace tanningbarrel.Tests;

public class BlockTests
{
    /// <summary>
    /// Looks up a block in the client world by its code path in the tanningbarrel domain.
    /// </summary>
    private static Block ClientBlock(GameHost game, string path) => game.Client.World.GetBlock(new AssetLocation("tanningbarrel", path));

    [Fact]
    public void Textures_EachWoodReplacesTheMapleOnesFromAnyDomainOrFallsBackToEbony_LoggedOncePerWood()
    {
        string extra = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(extra, "wildwood/textures/block/wood/planks"));
        // An empty birch plank file under another domain, wildwood, is all the lookup needs to
        // pick that texture.
        File.WriteAllBytes(Path.Combine(extra, "wildwood/textures/block/wood/planks/birch1.png"), []);
        GameHost game = TestGame.Start(null, extra);

        Block oak = ClientBlock(game, "tanningbarrel-world-material-oak-iron-south"), birch = ClientBlock(game, "tanningbarrel-material-birch-tinbronze");
        // Oak finds both game textures: planks/oak1 replaces maple1 and the oak wood top replaces
        // maple.
        Assert.Equal("game:block/wood/planks/oak1", oak.Textures["maple1"].Base.ToString());
        Assert.Equal("game:block/wood/cabinet/1block/wood/top/wood-top2/oak", oak.Textures["maple"].Base.ToString());
        Assert.Equal("wildwood:block/wood/planks/birch1", birch.Textures["maple1"].Base.ToString());
        // Birch has a plank but no end-grain top in any domain, so maple falls back to the ebony
        // top.
        Assert.Equal("game:block/wood/cabinet/1block/wood/top/wood-top2/ebony", birch.Textures["maple"].Base.ToString());
        Assert.Equal(["maple1", "maple"], birch.Textures.Keys);
        Assert.Contains(new AssetLocation("wildwood:block/wood/planks/birch1"), game.Client.TextureLocations);
        // Oak's log line must appear exactly once, and birch's line names the wildwood plank and
        // marks the ebony end grain as a fallback.
        Assert.Single(game.Client.Logger.Lines, l => l.Message.StartsWith("TanningBarrel: Wood 'oak'"));
        Assert.Contains(game.Client.Logger.Lines, l => l.Message ==
            "TanningBarrel: Wood 'birch' - Plank: wildwood:block/wood/planks/birch1; End grain: game:block/wood/cabinet/1block/wood/top/wood-top2/ebony (fallback)");
    }

    [Fact]
    public void Placing_AHeldMaterialBarrelPlacesTheWorldBlockOfThePlayersFacingOnBothSides()
    {
        GameHost game = TestGame.WithBarrel();

        // The held item is the material variant, but the placed block is the world variant facing
        // east on both sides, with its shape turned 270 degrees, and the hand ends up empty.
        Assert.Equal("tanningbarrel-world-material-oak-tinbronze-east", game.Server.World.GetBlock(TestGame.Pos).Code.Path);
        Assert.Equal("tanningbarrel-world-material-oak-tinbronze-east", game.Client.World.GetBlock(TestGame.Pos).Code.Path);
        Assert.Equal(270, game.ClientBarrel().Block.Shape.rotateY);
        Assert.True(game.Player.ActiveHotbarSlot.Empty);
    }

    [Theory]
    [InlineData("no selection", "ignore")]
    [InlineData("missing material", "invalidmaterial")]
    [InlineData("missing block", "missingblock")]
    [InlineData("claimed", "claimed")]
    public void Placing_FailsWithItsFailureCode(string failure, string failureCode)
    {
        string extra = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(extra, "tanningbarrel/blocktypes"));
        // Adds two test block types: one with no wood variant group, and one whose oak-gold
        // variant has no matching world block.
        File.WriteAllText(Path.Combine(extra, "tanningbarrel/blocktypes/test.json"), """
            [ { "code": "tanningbarrel-material-nowood", "class": "tanningbarrel.tanningbarrel", "variantgroups": [ { "code": "metal", "states": [ "iron" ] } ] },
              { "code": "tanningbarrel-material-gilded", "class": "tanningbarrel.tanningbarrel",
                "variantgroups": [ { "code": "wood", "states": [ "oak" ] }, { "code": "metal", "states": [ "gold" ] } ] } ]
            """);
        GameHost game = TestGame.Start(null, extra);
        game.Player.Facing = BlockFacing.WEST;
        string held = failure switch
        {
            "missing material" => "tanningbarrel-material-nowood-iron",
            "missing block" => "tanningbarrel-material-gilded-oak-gold",
            _ => "tanningbarrel-material-oak-tinbronze"
        };
        game.Give(game.Stack("tanningbarrel:" + held, 1, EnumItemClass.Block));
        if (failure == "claimed") game.Claims.Owners[TestGame.Pos] = "someone else";

        // A null position gives ignore. In every case no block is placed (id 0 remains) and the
        // item stays in the hand.
        Assert.Equal(failureCode, game.Place(failure == "no selection" ? null : TestGame.Pos));
        Assert.Equal(0, game.Server.World.GetBlock(TestGame.Pos).BlockId);
        Assert.False(game.Player.ActiveHotbarSlot.Empty);
    }

    [Fact]
    public void Breaking_AnOpenBarrelDropsItsMaterialVariantAndSolidsAndLosesItsLiquid()
    {
        GameHost game = TestGame.WithBarrel();
        game.Put(3, "hide-raw", 2);
        game.Pour("waterportion", 5);

        game.Break(TestGame.Pos);

        // Breaking drops one material barrel of the same wood and metal plus both raw hides, while
        // the five litres of water are not dropped; the plank sound plays and the client loses the
        // block entity too.
        Assert.Equal(["tanningbarrel-material-oak-tinbronze x1", "hide-raw x2"],
            game.Server.World.SpawnedItems.Select(d => d.Stack.Collectible.Code.Path + " x" + d.Stack.StackSize));
        Assert.Contains(new AssetLocation("game:sounds/block/planks"), game.Server.World.PlayedSounds);
        Assert.Equal(0, game.Server.World.GetBlock(TestGame.Pos).BlockId);
        Assert.Null(game.Client.World.GetBlockEntity(TestGame.Pos));
    }

    [Fact]
    public void Breaking_InCreativeDropsNothingAndASealedBarrelIsNotBroken()
    {
        GameHost creative = TestGame.WithBarrel();
        creative.Player.CurrentGameMode = EnumGameMode.Creative;
        // In creative mode the block is removed but nothing drops; a sealed barrel is not broken
        // and keeps its hide.
        creative.Break(TestGame.Pos);
        Assert.Empty(creative.Server.World.SpawnedItems);
        Assert.Equal(0, creative.Server.World.GetBlock(TestGame.Pos).BlockId);

        GameHost sealedGame = TestGame.WithBarrel();
        sealedGame.SealBatch();
        sealedGame.Break(TestGame.Pos);
        Assert.Empty(sealedGame.Server.World.SpawnedItems);
        Assert.Equal("hide-raw x1", sealedGame.Barrel().Inventory[0].Code());
    }

    [Fact]
    public void Info_ListsLitresSolidsAndWhileSealedTheHoursPassedOfTheHoursNeeded()
    {
        GameHost game = TestGame.WithBarrel();
        game.Pour("limewaterportion", 4);
        game.Put(0, "hide-raw", 1);
        game.Put(5, "hide-raw", 1);
        // The litres come first, then one line for each filled solid slot.
        Assert.Equal("Contents:\n  4 litres of Limewater\n  1x Raw hide\n  1x Raw hide\n", game.Info(TestGame.Pos).ReplaceLineEndings("\n"));

        game.Seal();
        // 12.46 hours are printed as 12.5, at one decimal place, next to the 24 hours needed.
        game.AdvanceHours(12.46);

        Assert.EndsWith("  1x Raw hide\nSealed: 12.5 of 24 hours passed", game.Info(TestGame.Pos).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Info_WithoutABarrelEntityFallsBackToTheBaseText()
    {
        GameHost game = TestGame.Start();
        Block material = ClientBlock(game, "tanningbarrel-material-oak-iron");

        // With no barrel entity at the position, the info is just the block's full code.
        Assert.Equal("tanningbarrel:tanningbarrel-material-oak-iron", material.GetPlacedBlockInfo(game.Client.World, TestGame.Pos, game.Player));
    }
}
