/*
 * Sorts barrel recipes into hide-tanning recipes and tanning-solution recipes by exact,
 * case-sensitive comparison of their codes, and it scales one hide recipe's quantities by a hide
 * count. IsHideRecipe feeds the hide planner, IsSolutionRecipe feeds the solution finder, and
 * TryCalculate gives the planner each slot's liquid need and consumption.
 */
using System.Linq;
using Vintagestory.GameContent;

namespace tanningbarrel.Processing
{
    internal static class TanningRecipeClassifier
    {
        public static bool IsTanningRecipe(string code)
        {
            return IsHideRecipe(code) || IsSolutionRecipe(code);
        }

        public static bool IsHideRecipe(string code)
        {
            return code == "soakedhidelime" ||
                   code == "soakedhideborax" ||
                   code == "preparedhide" ||
                   code == "leather-normal-plain";
        }

        public static bool IsSolutionRecipe(string code)
        {
            return code == "limewater" ||
                   code == "dilutedborax" ||
                   IsTimedSolutionRecipe(code);
        }

        /// <summary>
        /// These two codes are also counted as solution recipes through IsSolutionRecipe.
        /// </summary>
        public static bool IsTimedSolutionRecipe(string code)
        {
            return code == "weaktannin" || code == "strongtannin";
        }
    }

    public static class TanningRecipeMath
    {
        /// <summary>
        /// Accepts only recipes with exactly one ingredient whose Litres is zero or above and
        /// exactly one with negative Litres, where that second ingredient has quantity 1. For
        /// example, liquid Quantity 2 with no ConsumeQuantity, output size 1 and 5 hides gives
        /// required 10, consumed 10 and output 5.
        /// </summary>
        public static bool TryCalculate(
            BarrelRecipe recipe, int hideCount,
            out int requiredUnits, out int consumedUnits, out int outputCount)
        {
            requiredUnits = 0;
            consumedUnits = 0;
            outputCount = 0;
            if (hideCount <= 0 || recipe.Ingredients == null || recipe.Output == null)
                return false;

            BarrelRecipeIngredient[] liquidInputs = recipe.Ingredients
                .Where(i => i.Litres >= 0).ToArray();
            BarrelRecipeIngredient[] solidInputs = recipe.Ingredients
                .Where(i => i.Litres < 0).ToArray();
            if (liquidInputs.Length != 1 || solidInputs.Length != 1 ||
                solidInputs[0].Quantity != 1) return false;

            BarrelRecipeIngredient liquid = liquidInputs[0];
            try
            {
                // Checked arithmetic turns overflow into an exception; the catch below then resets
                // all three outputs to zero and returns false.
                requiredUnits = checked(liquid.Quantity * hideCount);
                consumedUnits = checked((liquid.ConsumeQuantity ??
                    liquid.Quantity) * hideCount);
                outputCount = checked(recipe.Output.StackSize * hideCount);
                return true;
            }
            catch (System.OverflowException)
            {
                requiredUnits = consumedUnits = outputCount = 0;
                return false;
            }
        }
    }
}
