/*
 * Checks the handbook entries for barrels. All barrel variants share a single page, represented by
 * the maple/tinbronze barrel. That page's recipe slideshow lists every grid recipe, and its
 * "Stored in" section lists only tanning liquids. Pages for other variants keep their own recipes.
 * When the crafting components are missing, a warning is logged, and when no tanning liquid is
 * offered, the section is removed.
 */
using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using tanningbarrel.Blocks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace tanningbarrel.Tests;

public class HandbookTests
{
    private static ItemStack Barrel(GameHost game, string path) =>
        new(game.Client.World.GetBlock(new AssetLocation("tanningbarrel", path)));

    /// <summary>
    /// Reads the stack each slideshow component currently shows, giving null for a component
    /// without one.
    /// </summary>
    private static string[] Codes(IEnumerable<RichTextComponentBase> components) =>
        components.OfType<SlideshowItemstackTextComponent>().Select(c => c.CurrentStack?.Collectible.Code.Path).ToArray();

    [Fact]
    public void Handbook_OneEntryForAllBarrelsWithEveryRecipeInItsSlideshowAndOnlyTanningLiquidsStoredIn()
    {
        GameHost game = TestGame.Start();
        Handbook handbook = game.Client.Handbook;
        ItemStack representative = Barrel(game, "tanningbarrel-material-maple-tinbronze");

        // Among the handbook stacks, the representative is the only barrel collectible.
        Assert.Equal([representative.Collectible], handbook.Stacks().Where(s => s.Collectible is BlockTanningBarrel).Select(s => s.Collectible));
        Assert.All(game.Client.World.Blocks.OfType<BlockTanningBarrel>(), b => Assert.Equal(handbook.PageCodeFor(representative), handbook.PageCodeFor(new ItemStack(b))));

        List<RichTextComponentBase> page = handbook.ComposePage(representative);
        SlideshowGridRecipeTextComponent recipes = page.OfType<SlideshowGridRecipeTextComponent>().Single();
        Assert.Equal(game.Client.World.GridRecipes, recipes.GridRecipes);
        // Advancing the slideshow shows the iron variant of the same wood first.
        recipes.ShowNext();
        Assert.Equal("tanningbarrel-material-maple-iron", Codes(page)[0]);
        // Clicking a different barrel variant in the slideshow opens the shared page rather than a
        // page of its own.
        recipes.Click(Barrel(game, "tanningbarrel-material-oak-iron").Clone());
        Assert.Equal([handbook.PageCodeFor(representative)], handbook.OpenedPages);
        Assert.Equal("Stored in\n", page.OfType<RichTextComponent>().Last().DisplayText);
        // The first two slideshow codes belong to the recipe display, so the stored liquids are
        // read from the third onward.
        Assert.Equal(["waterportion", "limewaterportion", "dilutedboraxportion", "weaktanninportion", "strongtanninportion"], Codes(page).Skip(2));
    }

    [Fact]
    public void Handbook_OtherPagesAreLeftAloneMissingCraftingComponentsWarnAndNoTanningLiquidDropsTheSection()
    {
        GameHost game = TestGame.Start();
        Handbook handbook = game.Client.Handbook;
        // The oak/iron page is composed untouched and keeps its single recipe.
        Assert.Single(handbook.ComposePage(Barrel(game, "tanningbarrel-material-oak-iron")).OfType<SlideshowGridRecipeTextComponent>().Single().GridRecipes);

        ItemStack representative = Barrel(game, "tanningbarrel-material-maple-tinbronze");
        List<RichTextComponentBase> page = [new RichTextComponent(game.Client, "Stored in\n", null)];
        ItemStack[] milkOnly = [game.Stack("game:milkportion")];
        ((BlockTanningBarrel)representative.Collectible).OnHandbookPageComposed(page, null, game.Client, milkOnly, code => true);

        Assert.Contains(game.Client.Logger.Lines, l => l.Message == "TanningBarrel: Expected handbook crafting components were not found");
        Assert.Empty(page);
    }
}
