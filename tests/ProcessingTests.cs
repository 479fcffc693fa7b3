/*
 * Checks the tanning calculation helpers directly against the game's barrel recipes. They cover
 * scaling a hide recipe, planning a batch over the solid slots, merging outputs into the slots,
 * finding a solution recipe and completing one. Each test builds detached slots inside a 17-slot
 * inventory and checks both the success case and the refused cases.
 */
using System.Linq;
using GameStandIn;
using tanningbarrel.Processing;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace tanningbarrel.Tests;

public class ProcessingTests
{
    private readonly GameHost game = TestGame.Start();
    private readonly InventoryGeneric inventory = new(17, "test", "1", null);

    private BarrelRecipe Recipe(string code) => game.Server.World.BarrelRecipes.Single(r => r.Code == code);

    private ItemSlot[] Slots(params (string Code, int Count)[] stacks) =>
        stacks.Select(s => new ItemSlot(inventory) { Itemstack = s.Code == null ? null : game.Stack("game:" + s.Code, s.Count) }).ToArray();

    [Fact]
    public void RecipeMath_ScalesAHideRecipeAndRefusesOtherShapesNoHidesAndOverflow()
    {
        Assert.True(TanningRecipeMath.TryCalculate(Recipe("preparedhide"), 3, out int required, out int consumed, out int output));
        // Three hides need 600 units of liquid, consume 300 and give 3 hides, which is 200 units
        // needed and 100 consumed per hide.
        Assert.Equal((600, 300, 3), (required, consumed, output));
        Assert.False(TanningRecipeMath.TryCalculate(Recipe("preparedhide"), 0, out _, out _, out _));
        // The strong tannin recipe does not have the hide shape, so it is refused.
        Assert.False(TanningRecipeMath.TryCalculate(Recipe("strongtannin"), 1, out _, out _, out _));
        // Scaling to int.MaxValue hides overflows, and the call returns false with all three
        // outputs set to zero.
        Assert.False(TanningRecipeMath.TryCalculate(Recipe("preparedhide"), int.MaxValue, out required, out consumed, out output));
        Assert.Equal((0, 0, 0), (required, consumed, output));
    }

    [Fact]
    public void BatchPlanner_PlansEveryFilledSlotOrNone()
    {
        var recipes = game.Server.World.BarrelRecipes;
        Assert.True(TanningBatchPlanner.TryBuildBatch(recipes, Slots(("hide-raw", 3), (null, 0), ("hide-raw", 4)), Slots(("limewaterportion", 1400))[0], out TanningBatchPlan plan));
        // The empty middle slot is skipped, and each filled slot gets its own entry with its
        // index.
        Assert.Equal([(0, 3, 3), (2, 4, 4)], plan.Entries.Select(e => (e.SlotIndex, e.InputCount, e.OutputCount)));
        // Seven hides need 1400 units and consume all 1400, and the batch is sealed for 24 hours.
        Assert.Equal((1400, 1400, 24d), (plan.RequiredLiquidUnits, plan.ConsumedLiquidUnits, plan.SealHours));

        // Here 1000 units are less than the 1400 that seven hides need.
        Assert.False(TanningBatchPlanner.TryBuildBatch(recipes, Slots(("hide-raw", 3), ("hide-raw", 4)), Slots(("limewaterportion", 1000))[0], out _));
        // The lime slot matches no hide recipe, so the whole batch is refused rather than planning
        // only the hides.
        Assert.False(TanningBatchPlanner.TryBuildBatch(recipes, Slots(("hide-raw", 3), ("lime", 1)), Slots(("limewaterportion", 1400))[0], out _));

        BarrelRecipe soaking = Recipe("soakedhidelime");
        // This second recipe takes soaked hides with the same liquid, so each kind of hide matches
        // a different recipe.
        BarrelRecipe other = new() { Code = "preparedhide", SealHours = 24, Output = soaking.Output,
            Ingredients = [new() { Type = EnumItemClass.Item, Code = new AssetLocation("game:hide-soaked") }, soaking.Ingredients[1]] };
        Assert.True(TanningBatchPlanner.TryBuildBatch([soaking, other], Slots(("hide-soaked", 1)), Slots(("limewaterportion", 200))[0], out _));
        // Raw and soaked hides together would need two recipes, so the batch is refused.
        Assert.False(TanningBatchPlanner.TryBuildBatch([soaking, other], Slots(("hide-raw", 1), ("hide-soaked", 1)), Slots(("limewaterportion", 400))[0], out _));
    }

    [Fact]
    public void OutputAllocator_MergesEqualOutputsAndFailsWhenTheSlotsCannotHoldThem()
    {
        ItemSlot[] slots = Slots((null, 0), (null, 0));
        Assert.True(TanningOutputAllocator.TryAllocate(game.Server, slots, [game.Stack("game:hide-soaked", 3), game.Stack("game:hide-soaked", 4)], out ItemStack[] allocated));
        // Three and four soaked hides merge into 7 in the first slot, and the second slot stays
        // empty.
        Assert.Equal([7, 0], allocated.Select(s => s?.StackSize ?? 0));

        // The two slots cannot hold the 33 hides, so allocation fails.
        Assert.False(TanningOutputAllocator.TryAllocate(game.Server, slots, [game.Stack("game:hide-soaked", 16), game.Stack("game:hide-soaked", 17)], out _));
    }

    [Fact]
    public void SolutionFinder_AddsEqualStacksAndRefusesUnequalOnes()
    {
        // The empty middle slot is ignored, and the two equal lime stacks together match limewater
        // over all 2000 units.
        Assert.True(TanningSolutionRecipeFinder.TryFind(game.Server, game.Server.World.BarrelRecipes, Slots(("lime", 1), (null, 0), ("lime", 1)), Slots(("waterportion", 2000))[0], out BarrelRecipe recipe, out int units));
        Assert.Equal(("limewater", 2000), (recipe.Code, units));
        // Lime and borax are different stacks, so no recipe is found.
        Assert.False(TanningSolutionRecipeFinder.TryFind(game.Server, game.Server.World.BarrelRecipes, Slots(("lime", 1), ("borax", 1)), Slots(("waterportion", 2000))[0], out _, out _));
    }

    [Fact]
    public void SolutionExecutor_LeavesTheSlotsUnchangedWhenTheRecipeDiffersOrTheOutputDoesNotFit()
    {
        ItemSlot[] solids = Slots(("bark", 2));
        ItemSlot liquid = Slots(("waterportion", 1000))[0];

        // Bark with 10 litres of water makes 10 litres of weak tannin after 24 hours. The calls
        // that pass 150 with 48 and 9.9 with 24 do not match that and fail.
        Assert.False(TanningSolutionExecutor.TryComplete(game.Server, game.Server.World.BarrelRecipes, solids, liquid, 150, "weaktannin", 48));
        Assert.False(TanningSolutionExecutor.TryComplete(game.Server, game.Server.World.BarrelRecipes, solids, liquid, 9.9f, "weaktannin", 24));
        // Both failed calls leave the solids and the liquid as they were.
        Assert.Equal(("bark x2", "waterportion x1000"), (solids[0].Code(), liquid.Code()));
        Assert.True(TanningSolutionExecutor.TryComplete(game.Server, game.Server.World.BarrelRecipes, solids, liquid, 10, "weaktannin", 24));
    }
}
