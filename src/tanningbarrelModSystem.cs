/*
 * Rewrites the barrel's three block definitions and its grid recipe on the server while assets
 * load, so that both cover every wood type found. Wood codes are gathered in first-seen order:
 * first the wood states declared in the first block definition, then the codes listed in the
 * game's wood registry. Those codes replace the wood variant group's states in each definition and
 * the allowed variants of the wood ingredient in each material-barrel recipe. Every check runs
 * before any asset is touched, and only at the end are the edited JSON texts written back into the
 * loaded assets. Start registers the block and block entity classes by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace tanningbarrel
{
    public class tanningbarrelModSystem : ModSystem
    {
        public override double ExecuteOrder() => 0.15;

        /// <summary>
        /// Runs only on the server. Any failed check returns before the write-back at the end, so
        /// an early return leaves the block definitions and the recipe exactly as authored.
        /// </summary>
        public override void AssetsLoaded(ICoreAPI api)
        {
            if (api.Side != EnumAppSide.Server) return;

            // Load and parse the base JSON
            List<IAsset> originalAssets = new();
            List<JObject> baseDefs = new();
            // Loads the three definitions in the order of MaterialBlockFiles. originalAssets and
            // baseDefs stay index-aligned with that array, and the write-back relies on this; one
            // missing or unparsable file aborts the whole patch.
            foreach (string file in MaterialBlockFiles)
            {
                AssetLocation loc = new("tanningbarrel", "blocktypes/" + file + ".json");
                IAsset asset = api.Assets.TryGet(loc, true);
                if (asset == null)
                {
                    api.Logger.Error("TanningBarrel: Material definition missing: {0}", loc);
                    return;
                }

                try
                {
                    JObject definition = JObject.Parse(asset.ToText());
                    originalAssets.Add(asset);
                    baseDefs.Add(definition);
                }
                catch (JsonException e)
                {
                    api.Logger.Error("TanningBarrel: Invalid material definition {0}: {1}", loc, e.Message);
                    return;
                }
            }

            // The set rejects repeated codes using case-sensitive ordinal comparison, and the list
            // keeps each code's first-seen position; both are filled only through AddWood.
            StartupWoodCollection discovery = new()
            {
                candidates = [],
                seen = new HashSet<string>(StringComparer.Ordinal)
            };

            // Collect declared woods first. These are present in the original startup
            // asset model and are safe even if the world preassets are malformed.
            JArray variantGroups = baseDefs[0]["variantgroups"] as JArray;
            // Only the first definition's wood states are read here; the other two definitions
            // just receive the merged list later.
            if (variantGroups == null)
            {
                api.Logger.Error("TanningBarrel: Material variant groups missing");
                return;
            }

            foreach (JToken vg in variantGroups)
            {
                if ((string)vg["code"] != "wood") continue;
                if (vg["states"] is JArray states)
                {
                    foreach (JToken it in states)
                    {
                        AddWood((string)it, ref discovery);
                    }
                }
            }

            // Add world-used vanilla woods only when the game's startup registry is
            // genuinely available. Never let a malformed optional wood kill material
            // registration or crafting recipe generation.
            IAsset worldWood = api.Assets.TryGet(new AssetLocation("game", "worldproperties/block/wood.json"), true);
            if (worldWood != null)
            {
                try
                {
                    // A missing or malformed registry only logs a warning, and the declared woods
                    // still go ahead. Registry entries that are not objects, or whose code
                    // (matched case-insensitively) is not a string, are skipped one by one.
                    if (JObject.Parse(worldWood.ToText())["variants"] is not JArray variants)
                    {
                        api.Logger.Warning(
                            "TanningBarrel: Wood registry has no valid variants array; using declared woods");
                    }
                    else
                    {
                        foreach (JToken variant in variants)
                        {
                            if (variant is not JObject variantObject) continue;
                            JToken codeToken = variantObject.GetValue(
                                "code", StringComparison.OrdinalIgnoreCase);
                            if (codeToken?.Type != JTokenType.String) continue;
                            AddWood((string)codeToken, ref discovery);
                        }
                    }
                }
                catch (JsonException e)
                {
                    api.Logger.Warning(
                        "TanningBarrel: Could not parse wood registry: {0}. Using declared woods",
                        e.Message);
                }
            }
            else
            {
                api.Logger.Warning("TanningBarrel: Wood properties unavailable; using declared woods");
            }

            // The list is in insertion order, not sorted. For example, declared ["oak","birch"]
            // followed by registry ["birch","pine"] gives ["oak","birch","pine"].
            List<string> woods = discovery.candidates;
            if (woods.Count == 0)
            {
                api.Logger.Error("TanningBarrel: No eligible wood types found. " +
                    "Startup material registration aborted; original block definitions and " +
                    "crafting recipes remain unchanged");
                return;
            }

            // This list holds each definition's wood variant-group object, in the same order as
            // baseDefs. Editing those objects later therefore edits the parsed
            // definitions in place.
            List<JObject> woodGroups = new();
            foreach (JObject definition in baseDefs)
            {
                JObject woodGroup = null;
                if (definition["variantgroups"] is JArray groups)
                {
                    foreach (JToken vg in groups)
                    {
                        if ((string)vg["code"] == "wood")
                        {
                            woodGroup = vg as JObject;
                            break;
                        }
                    }
                }
                if (woodGroup == null)
                {
                    api.Logger.Error(
                        "TanningBarrel: Wood variant group missing in {0}",
                        (string)definition["code"]);
                    return;
                }
                woodGroups.Add(woodGroup);
            }
            // Each definition's code must exactly match the file it was loaded from; this check
            // runs before that definition's states are replaced.
            for (int index = 0; index < baseDefs.Count; index++)
            {
                JObject definition = baseDefs[index];
                string expectedCode = MaterialBlockFiles[index];
                if (definition["code"]?.Type != JTokenType.String ||
                    (string)definition["code"] != expectedCode)
                {
                    api.Logger.Error(
                        "TanningBarrel: Unexpected block code in {0}.json",
                        expectedCode);
                    return;
                }

                // A new array is built for each definition so that no token is shared between two
                // parents.
                JArray woodStates = new();
                foreach (string wood in woods)
                {
                    woodStates.Add(wood);
                }

                // Only the wood states are replaced; every other variantgroup is
                // left exactly as authored
                woodGroups[index]["states"] = woodStates;
            }

            // ---- Crafting recipe: let the wood ingredient of every material-barrel
            // recipe accept each discovered wood ----
            const string RecipeCode = "tanningbarrel";
            // The recipe file must parse as a JSON array of recipe objects. A missing file, a
            // parse error or any non-object entry stops the whole patch.
            AssetLocation recipeLoc = new("tanningbarrel", "recipes/grid/" + RecipeCode + ".json");
            IAsset recipeAsset = api.Assets.TryGet(recipeLoc, true);
            if (recipeAsset == null)
            {
                api.Logger.Error(
                    "TanningBarrel: Required crafting recipe missing: {0}",
                    recipeLoc);
                return;
            }

            JArray originalRecipes;
            try
            {
                originalRecipes = JArray.Parse(recipeAsset.ToText());
            }
            catch (JsonException e)
            {
                api.Logger.Error(
                    "TanningBarrel: Invalid crafting recipe {0}: {1}",
                    recipeLoc,
                    e.Message);
                return;
            }
            JArray woodCodes = new();
            foreach (string wood in woods) woodCodes.Add(wood);

            int recipeCount = 0;
            foreach (JToken token in originalRecipes)
            {
                if (token is not JObject recipe)
                {
                    api.Logger.Error(
                        "TanningBarrel: Invalid entry in crafting recipe {0}",
                        recipeLoc);
                    return;
                }

                JObject outputToken = recipe["output"] as JObject;
                if (outputToken == null) continue;

                if (outputToken["code"]?.Type != JTokenType.String) continue;
                string outputCode = (string)outputToken["code"];
                // Only recipes whose output code is exactly this placeholder string are edited;
                // every other recipe in the file is left alone.
                if (outputCode != "tanningbarrel:tanningbarrel-material-{wood}-{metal}")
                    continue;

                // Each matched recipe must have an ingredient under key B named wood. One matched
                // recipe without it aborts the patch, even if other recipes have already been
                // edited in memory.
                JObject woodIngredient = (recipe["ingredients"] as JObject)?["B"] as JObject;
                if (woodIngredient == null ||
                    woodIngredient["name"]?.Type != JTokenType.String ||
                    (string)woodIngredient["name"] != "wood")
                {
                    api.Logger.Error(
                        "TanningBarrel: Expected named wood ingredient missing in {0}",
                        recipeLoc);
                    return;
                }

                // Each recipe gets its own deep copy of the wood list, so the recipes never share
                // a JArray instance.
                woodIngredient["allowedVariants"] = woodCodes.DeepClone();
                recipeCount++;
            }

            if (recipeCount == 0)
            {
                api.Logger.Error(
                    "TanningBarrel: No material-specific barrel recipe found in {0}",
                    recipeLoc);
                return;
            }

            // All checks have passed at this point. Definitions and recipes are serialized as
            // compact UTF-8 JSON and then replace the assets' bytes, matched by index to the
            // assets they were parsed from.
            List<byte[]> patchedBytes = new();
            foreach (JObject definition in baseDefs)
            {
                patchedBytes.Add(System.Text.Encoding.UTF8.GetBytes(
                    definition.ToString(Formatting.None)));
            }
            byte[] patchedRecipeBytes = System.Text.Encoding.UTF8.GetBytes(
                originalRecipes.ToString(Formatting.None));

            for (int index = 0; index < originalAssets.Count; index++)
            {
                originalAssets[index].Data = patchedBytes[index];
                originalAssets[index].IsPatched = true;
            }
            recipeAsset.Data = patchedRecipeBytes;
            recipeAsset.IsPatched = true;

            api.Logger.Notification(
                "TanningBarrel: Prepared {0} wood types across all three material definitions and {1} crafting recipe(s)",
                woods.Count,
                recipeCount);
        }

        /// <summary>
        /// The order sets which asset each definition is written back to, and which block code each
        /// one must declare.
        /// </summary>
        private static readonly string[] MaterialBlockFiles =
        [
            "tanningbarrel-material",
            "tanningbarrel-world-material",
            "tanningbarrel-world-material-sealed"
        ];

        /// <summary>
        /// Registers the class names that the block JSON refers to; it runs on both sides, unlike
        /// the asset patch.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockEntityClass(
                "TanningBarrel",
                typeof(BlockEntities.BETanningBarrel));
            api.RegisterBlockClass(
                "tanningbarrel.tanningbarrel",
                typeof(Blocks.BlockTanningBarrel));
        }

        /// <summary>
        /// Drops null, empty and whitespace-only codes. A code is appended to candidates only the
        /// first time the seen set accepts it, so repeats keep their earliest position.
        /// </summary>
        private static void AddWood(string wood, ref StartupWoodCollection discovery)
        {
            if (string.IsNullOrWhiteSpace(wood)) return;
            if (discovery.seen.Add(wood)) discovery.candidates.Add(wood);
        }

        /// <summary>
        /// Holds the dedupe set and the ordered list together while woods are gathered from both
        /// sources.
        /// </summary>
        private struct StartupWoodCollection
        {
            public HashSet<string> seen;
            public List<string> candidates;
        }
    }
}
