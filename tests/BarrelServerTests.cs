/*
 * Drives a barrel through a test host that has a server world and a client world, and checks what
 * happens on the server: which liquids and solids each slot accepts, instant and timed recipes,
 * sealing and when it is refused, the 24-hour finish, survival across a reload, and the rollback
 * of refused inventory packets. Each test builds a fresh host with a barrel placed at
 * TestGame.Pos. It then acts through the host's helpers (Pour, Put, Seal, SealBatch, AdvanceHours)
 * and reads the server barrel, and the client copy where syncing matters.
 */
using System.Linq;
using GameStandIn;
using tanningbarrel.Blocks;
using Vintagestory.API.Common;

namespace tanningbarrel.Tests;

public class BarrelServerTests
{
    [Fact]
    public void Pouring_OnlyTanningLiquidsGoInAndNeverIntoASealedBarrel()
    {
        GameHost game = TestGame.WithBarrel();
        // Pour counts in litres, so five litres of milk are 500 portions; all 500 stay in the hand
        // because milk is refused.
        game.Pour("milkportion", 5);
        Assert.True(game.Barrel().Inventory[16].Empty);
        Assert.Equal(500, game.Player.ActiveHotbarSlot.StackSize);

        game.SealBatch();
        Assert.Equal("limewaterportion x200", game.Barrel().Inventory[16].Code());
        BlockTanningBarrel block = (BlockTanningBarrel)game.Server.World.GetBlock(TestGame.Pos);
        // SealBatch has left 200 limewater portions in the sealed barrel, so another 200 poured
        // straight into the block are refused and 0 moves.
        Assert.Equal(0, block.TryPutLiquid(TestGame.Pos, game.Stack("game:limewaterportion", 200), 2));
    }

    [Fact]
    public void Slots_SolidSlotsTakeOnlyTanningSolidsAndTheLiquidSlotOnlyLiquidUpTo150Litres()
    {
        GameHost game = TestGame.WithBarrel();
        game.Put(0, "flint", 1);
        game.Put(1, "leather-plain", 1);
        game.Put(2, "bark", 1);
        game.Put(16, "hide-raw", 1);
        // Flint in solid slot 0 and a raw hide in liquid slot 16 are both refused, while leather
        // and bark are kept in their slots.
        Assert.Equal([null, "leather-plain x1", "bark x1", null], new[] { 0, 1, 2, 16 }.Select(i => game.Barrel().Inventory[i].Code()));

        // 200 litres are 20000 portions; slot 16 stops at 15000 (150 litres) and the other 5000
        // stay in the hand.
        game.Pour("waterportion", 200);

        Assert.Equal("waterportion x15000", game.Barrel().Inventory[16].Code());
        Assert.Equal(5000, game.Player.ActiveHotbarSlot.StackSize);
    }

    [Fact]
    public void InstantRecipe_LimeAndWaterMakeLimewaterAtOnce()
    {
        GameHost game = TestGame.WithBarrel();
        game.Put(2, "lime", 1);
        // Ten litres of water meeting one lime become 1000 limewater portions at once, the lime is
        // used up, and the client copy already shows the result.
        game.Pour("waterportion", 10);

        Assert.Equal("limewaterportion x1000", game.Barrel().Inventory[16].Code());
        Assert.True(game.Barrel().Inventory[2].Empty);
        Assert.Equal("limewaterportion x1000", game.ClientBarrel().Inventory[16].Code());
    }

    [Fact]
    public void Sealing_ATimedSolutionSealsAndFinishesIntoTheLiquidSlot()
    {
        GameHost game = TestGame.WithBarrel();
        game.Put(0, "bark", 2);
        game.Pour("waterportion", 10);

        // Sealing swaps in the sealed block variant on the client as well; after 24 hours the
        // barrel unseals, the bark is gone, the water is now 1000 weak tannin portions and the
        // plain variant is back.
        game.Seal();
        Assert.True(game.Barrel().Sealed);
        Assert.Equal("weaktannin", game.Barrel().ProcessingRecipeCode);
        Assert.Equal("tanningbarrel-world-material-sealed-oak-tinbronze-east", game.Client.World.GetBlock(TestGame.Pos).Code.Path);

        game.AdvanceHours(24);

        Assert.False(game.Barrel().Sealed);
        Assert.Equal("weaktanninportion x1000", game.Barrel().Inventory[16].Code());
        Assert.True(game.Barrel().Inventory[0].Empty);
        Assert.Equal("tanningbarrel-world-material-oak-tinbronze-east", game.Client.World.GetBlock(TestGame.Pos).Code.Path);
    }

    [Fact]
    public void Finishing_AHideBatchTurnsIntoItsProductsOnceTheHoursPass()
    {
        GameHost game = TestGame.WithBarrel();
        game.Pour("limewaterportion", 12);
        game.Put(0, "hide-raw", 3);
        game.Put(4, "hide-raw", 2);
        // Slot 4's hides carry transitionedHours of 5 so the test can check that attributes follow
        // the hides into their output slot.
        game.Barrel().Inventory[4].Itemstack.Attributes.SetDouble("transitionedHours", 5);
        game.Seal();

        // 23.9 hours leave the barrel sealed; the extra 0.1 reaches the 24 hours the soak needs.
        game.AdvanceHours(23.9);
        Assert.True(game.Barrel().Sealed);
        game.AdvanceHours(0.1);

        Assert.False(game.Barrel().Sealed);
        // Outputs are packed from slot 0: the three soaked hides stay in slot 0, and the two from
        // slot 4 land in slot 1 with their 5 hours; 1200 limewater portions less 200 per hide for
        // five hides leaves 200.
        Assert.Equal(["hide-soaked x3", "hide-soaked x2", null], new[] { 0, 1, 4 }.Select(i => game.Barrel().Inventory[i].Code()));
        Assert.Equal(5, game.Barrel().Inventory[1].Itemstack.Attributes.GetDouble("transitionedHours"));
        Assert.Equal("limewaterportion x200", game.Barrel().Inventory[16].Code());
        Assert.Equal("tanningbarrel-world-material-oak-tinbronze-east", game.Server.World.GetBlock(TestGame.Pos).Code.Path);
    }

    [Fact]
    public void SaveAndLoad_TheSealedStateSurvivesAndReachesTheClient()
    {
        GameHost game = TestGame.WithBarrel();
        // Sealing at hour 100 fixes SealedSinceTotalHours at 100; after the reload both the server
        // and the client copy still show it, and 24 more hours finish the soak.
        game.AdvanceHours(100);
        game.SealBatch();

        game.Reload(TestGame.Pos);

        Assert.True(game.Barrel().Sealed);
        Assert.Equal((100d, 24d, "soakedhidelime"), (game.Barrel().SealedSinceTotalHours, game.Barrel().ProcessingDurationHours, game.Barrel().ProcessingRecipeCode));
        Assert.Equal((true, 100d, "soakedhidelime"), (game.ClientBarrel().Sealed, game.ClientBarrel().SealedSinceTotalHours, game.ClientBarrel().ProcessingRecipeCode));
        game.AdvanceHours(24);
        Assert.Equal("hide-soaked x1", game.Barrel().Inventory[0].Code());
    }

    [Fact]
    public void Sealing_IsRejectedWithoutAPlanOrWhenTheSolutionWouldOverflowTheBarrel()
    {
        GameHost game = TestGame.WithBarrel();
        game.Put(0, "hide-raw", 1);
        game.Pour("waterportion", 2);
        // One raw hide in two litres of water matches no recipe, so there is nothing to seal.
        Assert.False(game.Barrel().TrySeal(game.Player));

        GameHost overflow = TestGame.WithBarrel();
        // 60 bark with 150 litres of weak tannin is refused as well, and the block keeps its
        // unsealed variant.
        overflow.Put(0, "bark", 60);
        overflow.Pour("weaktanninportion", 150);
        Assert.False(overflow.Barrel().TrySeal(overflow.Player));
        Assert.False(overflow.Barrel().Sealed);
        Assert.StartsWith("tanningbarrel-world-material-oak", overflow.Server.World.GetBlock(TestGame.Pos).Code.Path);
    }

    [Fact]
    public void InventoryPackets_AreRolledBackWhileSealedOrClaimedAndOpenCloseTrackThePlayer()
    {
        GameHost game = TestGame.WithBarrel();
        // Right-clicking opens the barrel's inventory for the player, and closing the dialog
        // removes it again.
        game.RightClick(TestGame.Pos);
        Assert.Contains(game.Barrel().Inventory, game.Player.OpenedInventories);
        game.Dialog().TryClose();
        Assert.Empty(game.Player.OpenedInventories);

        // With the position claimed by another uid, the move is refused and the hide stays in the
        // hand.
        game.Claims.Owners[TestGame.Pos] = "someone else";
        game.Put(0, "hide-raw", 1);
        Assert.True(game.Barrel().Inventory[0].Empty);
        Assert.Equal(1, game.Player.ActiveHotbarSlot.StackSize);

        game.Claims.Owners.Clear();
        game.SealBatch();
        // The client copy is changed by hand first; the move into the sealed barrel is refused,
        // and that rolls the client slot back to the server's empty one.
        game.ClientBarrel().Inventory[1].Itemstack = game.Stack("game:hide-raw");
        game.Put(1, "hide-raw", 1);
        Assert.True(game.Barrel().Inventory[1].Empty);
        Assert.True(game.ClientBarrel().Inventory[1].Empty);
    }
}
