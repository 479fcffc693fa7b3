/*
 * Checks how a placed barrel behaves for a player on the client. Pouring, sneaking, a sealed
 * barrel and opening or closing the dialog each lead to a different result from a right click. The
 * tests also cover the seal button, the liquid surface mesh, the slot grid and the contents
 * prediction. Each test starts from a fresh oak/tinbronze barrel placed facing east and drives it
 * through the helpers in TestGame.
 */
using System.Linq;
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace tanningbarrel.Tests;

public class ClientTests
{
    [Fact]
    public void RightClick_PoursAHeldLiquidOtherwiseOpensTheDialogAndASecondClickClosesIt()
    {
        GameHost game = TestGame.WithBarrel();
        game.Pour("waterportion", 3);
        Assert.Null(game.Dialog());
        // Pour turns litres into units at 100 per litre, so 3 litres lands as 300 units in slot
        // 16, the slot after the solid slots that holds the liquid.
        Assert.Equal("waterportion x300", game.Barrel().Inventory[16].Code());

        // Once the liquid has been poured, the hand is empty, so the click opens the composed
        // dialog and a second click on the same position closes it again.
        game.RightClick(TestGame.Pos);
        Assert.IsType<tanningbarrel.Gui.GuiDialogTanningBarrel>(game.Dialog());
        Assert.True(game.Dialog().SingleComposer.Composed);

        game.RightClick(TestGame.Pos);
        Assert.Null(game.Dialog());
    }

    [Fact]
    public void RightClick_OnASealedBarrelIsSwallowedAndSneakingOpensNoDialog()
    {
        GameHost game = TestGame.WithBarrel();
        game.Player.EntityControls.ShiftKey = true;
        // While sneaking, the click is not handled: it returns false and no dialog opens.
        Assert.False(game.RightClick(TestGame.Pos));
        Assert.Null(game.Dialog());

        game.Player.EntityControls.ShiftKey = false;
        game.SealBatch();
        game.Give(game.Stack("game:limewaterportion", 200));
        // On a sealed barrel the click still counts as handled, yet nothing is poured and no
        // dialog opens, so all 200 held units remain in the hotbar slot.
        Assert.True(game.RightClick(TestGame.Pos));
        Assert.Null(game.Dialog());
        Assert.Equal(200, game.Player.ActiveHotbarSlot.StackSize);
    }

    [Fact]
    public void SealButton_ShowsTheRejectionOrClosesTheDialogOnceTheServerSealed()
    {
        GameHost game = TestGame.WithBarrel();
        game.Pour("limewaterportion", 2);
        game.RightClick(TestGame.Pos);
        GuiDialog dialog = game.Dialog();
        GuiElementTextButton seal = dialog.SingleComposer.Elements.Values.OfType<GuiElementTextButton>().Single();

        // Two litres of limewater with no solids match no tanning recipe, so the status text shows
        // the rejection and the dialog stays open.
        seal.Click();
        Assert.Equal("Nothing to seal: no tanning recipe matches", dialog.Text("sealStatus"));

        game.Give(game.Stack("game:hide-raw", 1));
        // SlotClick moves the held raw hide into the first solid slot, and one hide with 200 units
        // of limewater is enough to seal.
        dialog.SingleComposer.GetSlotGrid("solidSlots").SlotClick(0);
        seal.Click();
        Assert.False(dialog.IsOpened());
        // A successful seal replaces the placed block with its sealed variant, which keeps the
        // wood, the metal and the east facing chosen at placement, and the player no longer has
        // the inventory open.
        Assert.Equal("tanningbarrel-world-material-sealed-oak-tinbronze-east", game.Client.World.GetBlock(TestGame.Pos).Code.Path);
        Assert.Empty(game.Player.OpenedInventories);
    }

    [Fact]
    public void LiquidSurface_IsLiftedByTheFillLevelAndMissingWhenEmptyOrSealed()
    {
        GameHost game = TestGame.WithBarrel();
        Assert.Empty(game.Client.World.Meshes[TestGame.Pos]);

        game.Pour("waterportion", 75);
        MeshData half = game.Client.World.Meshes[TestGame.Pos].Single();
        // With 75 litres every vertex sits at 1/16 plus 13/32, which is half of the 13/16 rise.
        // Pouring 75 litres more reaches the full 1/16 plus 13/16.
        Assert.All(Enumerable.Range(0, half.VerticesCount), v => Assert.Equal(1f / 16 + 13f / 32, half.Xyz[v * 3 + 1], 5));
        Assert.Equal(new AssetLocation("game:block/liquid/water"), half.FaceTextures.Single());
        game.Pour("waterportion", 75);
        Assert.Equal(1f / 16 + 13f / 16, game.Client.World.Meshes[TestGame.Pos].Single().Xyz[1], 5);

        game.Put(0, "hide-soaked", 5);
        // Sealing removes the surface mesh even though liquid is still inside.
        game.Seal();
        Assert.Empty(game.Client.World.Meshes[TestGame.Pos]);
    }

    [Fact]
    public void Dialog_GridGrowsByRowsMovesReachTheServerAndClosingFreesTheInventoryAndScreenPosition()
    {
        GameHost game = TestGame.WithBarrel();
        game.Pour("limewaterportion", 15);
        game.RightClick(TestGame.Pos);
        GuiDialog dialog = game.Dialog();
        Assert.Contains(game.Barrel().Inventory, game.Player.OpenedInventories);
        // The grid starts with four solid slots, and the liquid bar is drawn with the limewater
        // texture.
        Assert.Equal(4, dialog.SingleComposer.GetSlotGrid("solidSlots").SlotIndices.Length);
        Assert.Equal(["rectangle 0 162 44 18", "matrix 3 3", "pattern game:block/liquid/limewater.png alpha 255"], dialog.SingleComposer.GetCustomDraw("liquidBar").LastContext.Ops);

        for (int slot = 0; slot < 4; slot++)
        {
            game.Give(game.Stack("game:hide-raw", 1));
            dialog.SingleComposer.GetSlotGrid("solidSlots").SlotClick(slot);
        }
        // The grown grid and the updated contents text are checked only after one rendered frame.
        game.RenderFrame(0.016f);

        Assert.Equal("hide-raw x1", game.Barrel().Inventory[3].Code());
        // Once all four slots hold a hide, the grid grows by a row of four.
        Assert.Equal(8, dialog.SingleComposer.GetSlotGrid("solidSlots").SlotIndices.Length);
        Assert.Contains("4x Raw hide", dialog.Text("contentsText"));
        dialog.TryClose();
        Assert.Empty(game.Player.OpenedInventories);
        Assert.Empty(game.Client.Gui.OccupiedPositions);
    }

    [Theory]
    [InlineData("bark", 2, "waterportion", 10, "\nWill make 10 litres of Weak tannin after 24 hours sealed\n")]
    [InlineData("hide-raw", 2, "limewaterportion", 4, "\nWill make:\n2x Soaked hide\nafter 24 hours sealed\n")]
    [InlineData("hide-prepared", 1, "weaktanninportion", 4, "\nWill make:\n1x Leather\nafter 3 days sealed\n")]
    [InlineData("hide-raw", 1, "waterportion", 2, "\nNo matching recipe\n")]
    public void Dialog_ContentsTextPredictsTheOutputAndItsDuration(string solid, int count, string liquid, float litres, string prediction)
    {
        GameHost game = TestGame.WithBarrel();
        game.Put(0, solid, count);
        game.Pour(liquid, litres);
        game.RightClick(TestGame.Pos);

        // Only the end of the contents text is compared, with line endings normalised. For
        // example, 2 raw hides with 4 litres of limewater predict 2 soaked hides after 24 hours,
        // while a raw hide in plain water matches nothing.
        Assert.EndsWith(prediction, game.Dialog().Text("contentsText").ReplaceLineEndings("\n"));
    }
}
