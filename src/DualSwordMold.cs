/*
 * Adds a dedicated mould and cast for the Dual Swords weapon of another plugin, turning its
 * crafting into a mould, cast and Frost Foundry flow. Register clones the vanilla sword mould and
 * uncooked sword into new items and registers a Jötunn cooking conversion from cast to weapon.
 * ApplyRecipe, given an ObjectDB, builds the cast recipe from the vanilla sword cast recipe and
 * hides direct weapon crafting, or undoes all of that when the config switch is off. AddMoldToLoot
 * puts the new mould into drop tables beside the vanilla sword mould. Static state tracks the
 * conversion, warnings already shown and the hidden recipes' original flags, so repeated calls do
 * not stack duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace NordCastCrafting
{
    internal static class DualSwordMold
    {
        internal const string MoldPrefabName = "SwordGoldDual_mold";
        internal const string CastPrefabName = "SwordGoldDual_cast";
        private const string SourceMoldName = "MoldSword";
        private const string SourceCastName = "SwordGoldUncooked";
        private const string WeaponPrefabName = "SwordGoldDual";
        private const string FoundryPrefabName = "piece_FrostFoundry";
        private const float FoundryCookTime = 50f;
        private const string CastRecipeName = "Recipe_SwordGoldDual_cast_NordCastCrafting";
        private const string DualSwordsPluginGuid = "dev.example.dualswords";
        /// <summary>
        /// Keys of warnings already logged, so WarnOnce prints each distinct problem once per
        /// process.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();
        /// <summary>
        /// For each ObjectDB, the direct weapon recipes that were hidden, paired with their
        /// m_noCraftOnlyUpgrade value before hiding; used to restore them when the feature is
        /// turned off.
        /// </summary>
        private static readonly Dictionary<ObjectDB, Dictionary<Recipe, bool>> WeaponRecipeStates = new Dictionary<ObjectDB, Dictionary<Recipe, bool>>();
        /// <summary>
        /// Created once and reused, so the same instance can later be passed to
        /// RemoveItemConversion.
        /// </summary>
        private static CustomItemConversion _foundryConversion;
        /// <summary>
        /// True while _foundryConversion is registered with the item manager; cleared by
        /// RemoveFoundryConversion.
        /// </summary>
        private static bool _conversionRegistered;

        internal static void Register()
        {
            // Only plugin presence is checked here, not the config switch. The items therefore
            // exist even while the feature is off, and ApplyRecipe can turn the flow on or off
            // later.
            if (!HasDualSwordsMod())
            {
                return;
            }

            RegisterItem(MoldPrefabName, SourceMoldName, "Mould: Nord Dual Swords", "Filled with the right material, this mould will create a most formidable weapon.");
            RegisterItem(CastPrefabName, SourceCastName, "Cast: Nord Dual Swords", "This weapon needs to be hardened with frost.");
            RegisterFoundryConversion();
        }

        private static void RegisterItem(string prefabName, string sourceName, string displayName, string description)
        {
            // Skips when a prefab with this name already exists, so a repeated call does not clone
            // a second time.
            if (PrefabManager.Instance.GetPrefab(prefabName) != null)
            {
                return;
            }

            var source = PrefabManager.Instance.GetPrefab(sourceName);
            if (source == null)
            {
                WarnOnce($"source-{prefabName}", $"Could not register {displayName}: source prefab {sourceName} is unavailable.");
                return;
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            var itemDrop = clone?.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                WarnOnce($"clone-{prefabName}", $"Could not create {displayName} from {sourceName}.");
                return;
            }

            // Points the item's drop prefab at the clone, so dropped or spawned copies use the new
            // prefab.
            itemDrop.m_itemData.m_dropPrefab = clone;
            var item = new CustomItem(clone, true, new ItemConfig
            {
                Name = displayName,
                Description = description
            });
            if (!ItemManager.Instance.AddItem(item))
            {
                WarnOnce($"register-{prefabName}", $"Could not register {displayName} with the item manager.");
                return;
            }

            Plugin.Log.LogInfo($"Registered {displayName} from {sourceName}.");
        }

        internal static void ApplyRecipe(ObjectDB objectDatabase)
        {
            if (!HasDualSwordsMod())
            {
                return;
            }

            // With the switch off, this removes the cast recipe, removes both kinds of foundry
            // conversion and restores the hidden direct recipes, bringing back the original weapon
            // crafting.
            if (!IsFeatureEnabled())
            {
                RemoveCastRecipe(objectDatabase);
                RemoveFoundryConversion();
                RestoreDirectWeaponRecipes(objectDatabase);
                return;
            }

            var mold = GetItem(objectDatabase, MoldPrefabName);
            var cast = GetItem(objectDatabase, CastPrefabName);
            var weapon = GetItem(objectDatabase, WeaponPrefabName);
            // If any of the three items is missing, nothing is hidden and the direct weapon recipe
            // stays as it is.
            if (mold == null || cast == null || weapon == null)
            {
                WarnOnce("items", "Could not set up the Dual Swords cast flow because its mold, cast, or weapon prefab is missing. The original weapon recipe remains available.");
                return;
            }
            // Registered again here because an earlier disabled pass may have removed the
            // conversion.
            RegisterFoundryConversion();

            // The template is the first recipe for the vanilla uncooked sword that is craftable
            // and not marked upgrade-only.
            var source = objectDatabase.m_recipes.FirstOrDefault(recipe => recipe?.m_item?.gameObject?.name == SourceCastName && !recipe.m_noCraftOnlyUpgrade);
            var recipe = source == null ? null : CreateCastRecipe(source, cast, mold);
            if (recipe == null)
            {
                WarnOnce("cast-recipe", "Could not create the Dual Swords cast recipe from the vanilla Nord Sword cast recipe. The original weapon recipe remains available.");
                return;
            }
            // Jötunn's conversion may already have been applied to the station before this point,
            // so the station's own list is also patched directly with the live ItemDrops. Without a
            // foundry to convert the cast, nothing is hidden and the weapon stays directly craftable.
            if (!EnsureFoundryConversion(cast, weapon))
            {
                return;
            }
            // Direct recipes are hidden first. Any earlier cast recipe is then removed before the
            // new one is added, so repeated calls leave one recipe with CastRecipeName.
            HideDirectWeaponRecipes(objectDatabase);
            RemoveCastRecipe(objectDatabase);
            objectDatabase.m_recipes.Add(recipe);
            Plugin.Log.LogInfo("Added the Nord Dual Swords cast recipe and hid direct crafting while preserving weapon upgrades.");
        }

        /// <summary>
        /// Copies the source requirements, swapping the vanilla mould for the new one and fixing
        /// the amounts at 1 mould, 24 Gold and 12 Frostwood, with no per-level increase for those
        /// three. Other requirements keep their own values. For example, a source needing the
        /// mould, 10 Gold and 6 Frostwood yields 1 new mould, 24 Gold and 12 Frostwood. Station,
        /// level and result settings come from the source. Returns null unless mould, Gold and
        /// Frostwood all appear.
        /// </summary>
        private static Recipe CreateCastRecipe(Recipe source, ItemDrop cast, ItemDrop mold)
        {
            var foundMold = false;
            var foundGold = false;
            var foundWood = false;
            var resources = new List<Piece.Requirement>();
            // A null resource array is treated as empty, which then fails the presence check below
            // and yields null.
            foreach (var requirement in source.m_resources ?? new Piece.Requirement[0])
            {
                if (requirement?.m_resItem == null)
                {
                    continue;
                }

                var name = requirement.m_resItem.gameObject.name;
                var isMold = name == SourceMoldName;
                var isGold = name == "Gold";
                var isWood = name == "Frostwood";
                foundMold |= isMold;
                foundGold |= isGold;
                foundWood |= isWood;

                resources.Add(new Piece.Requirement
                {
                    m_resItem = isMold ? mold : requirement.m_resItem,
                    m_amount = isMold ? 1 : isGold ? 24 : isWood ? 12 : requirement.m_amount,
                    m_extraAmountOnlyOneIngredient = requirement.m_extraAmountOnlyOneIngredient,
                    m_amountPerLevel = isMold || isGold || isWood ? 0 : requirement.m_amountPerLevel,
                    m_upgraderResource = requirement.m_upgraderResource,
                    m_recover = requirement.m_recover
                });
            }

            if (!foundMold || !foundGold || !foundWood)
            {
                return null;
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = CastRecipeName;
            recipe.m_item = cast;
            recipe.m_amount = source.m_amount;
            recipe.m_enabled = true;
            recipe.m_qualityResultAmountMultiplier = source.m_qualityResultAmountMultiplier;
            recipe.m_listSortWeight = source.m_listSortWeight;
            recipe.m_noCraftOnlyUpgrade = false;
            recipe.m_craftingStation = source.m_craftingStation;
            recipe.m_repairStation = source.m_repairStation;
            recipe.m_minStationLevel = source.m_minStationLevel;
            recipe.m_requireOnlyOneIngredient = source.m_requireOnlyOneIngredient;
            recipe.m_resources = resources.ToArray();
            return recipe;
        }

        /// <summary>
        /// Builds the Jötunn conversion on first use and reuses it afterwards. The || short-circuit
        /// skips AddItemConversion once a registration has succeeded. A rejected registration is
        /// attempted again on the next call.
        /// </summary>
        private static void RegisterFoundryConversion()
        {
            if (_foundryConversion == null)
            {
                _foundryConversion = new CustomItemConversion(new CookingConversionConfig
                {
                    Station = FoundryPrefabName,
                    FromItem = CastPrefabName,
                    ToItem = WeaponPrefabName,
                    CookTime = FoundryCookTime
                });
            }

            _conversionRegistered = _conversionRegistered || ItemManager.Instance.AddItemConversion(_foundryConversion);
            if (_conversionRegistered)
            {
                Plugin.Log.LogInfo($"Registered the Frost Foundry cooking conversion through Jötunn ({CastPrefabName} -> {WeaponPrefabName}, {FoundryCookTime:0}s).");
            }
            else
            {
                WarnOnce("foundry-registration", "Jötunn rejected the Frost Foundry cooking conversion registration.");
            }
        }

        /// <summary>
        /// Edits the foundry prefab's CookingStation directly. An existing entry for the cast is
        /// pointed at the live cast and weapon ItemDrops; otherwise a new entry is built from the
        /// same settings as the Jötunn conversion and appended. Returns false only when the prefab
        /// or its CookingStation is missing.
        /// </summary>
        private static bool EnsureFoundryConversion(ItemDrop cast, ItemDrop weapon)
        {
            var station = PrefabManager.Instance.GetPrefab(FoundryPrefabName)?.GetComponent<CookingStation>();
            if (station == null)
            {
                WarnOnce("foundry-cooking-station", $"Frost Foundry prefab '{FoundryPrefabName}' has no CookingStation component.");
                return false;
            }

            // Creates an empty list when the station has none, so the Add below has a target.
            station.m_conversion = station.m_conversion ?? new List<CookingStation.ItemConversion>();
            var existing = station.m_conversion.FirstOrDefault(entry => entry?.m_from?.gameObject?.name == CastPrefabName);
            if (existing != null)
            {
                existing.m_from = cast;
                existing.m_to = weapon;
                return true;
            }

            var conversion = new CookingConversionConfig
            {
                Station = FoundryPrefabName,
                FromItem = CastPrefabName,
                ToItem = WeaponPrefabName,
                CookTime = FoundryCookTime
            }.GetItemConversion();
            conversion.m_from = cast;
            conversion.m_to = weapon;
            station.m_conversion.Add(conversion);
            return true;
        }

        /// <summary>
        /// Undoes both routes: it drops cast entries from the station prefab's own list, then
        /// unregisters the Jötunn conversion. Clearing the flag lets RegisterFoundryConversion add
        /// it again later.
        /// </summary>
        private static void RemoveFoundryConversion()
        {
            var station = PrefabManager.Instance.GetPrefab(FoundryPrefabName)?.GetComponent<CookingStation>();
            station?.m_conversion?.RemoveAll(entry => entry?.m_from?.gameObject?.name == CastPrefabName);
            if (_conversionRegistered && _foundryConversion != null)
            {
                ItemManager.Instance.RemoveItemConversion(_foundryConversion);
                _conversionRegistered = false;
            }
        }

        /// <summary>
        /// Marks every craftable recipe for the weapon as upgrade-only, so it still serves upgrades
        /// but no longer crafts. The original flag is stored only the first time a recipe is seen.
        /// Because the query keeps only recipes whose flag is false, the stored value is false.
        /// </summary>
        private static void HideDirectWeaponRecipes(ObjectDB objectDatabase)
        {
            var weaponRecipes = objectDatabase.m_recipes
                .Where(recipe => recipe?.m_item?.gameObject?.name == WeaponPrefabName && !recipe.m_noCraftOnlyUpgrade)
                .ToList();
            if (!WeaponRecipeStates.TryGetValue(objectDatabase, out var states))
            {
                states = new Dictionary<Recipe, bool>();
                WeaponRecipeStates[objectDatabase] = states;
            }

            foreach (var recipe in weaponRecipes)
            {
                if (!states.ContainsKey(recipe))
                {
                    states.Add(recipe, recipe.m_noCraftOnlyUpgrade);
                }

                recipe.m_noCraftOnlyUpgrade = true;
            }
        }

        /// <summary>
        /// Puts back the stored flags, but only for recipes still present in this ObjectDB's list,
        /// then forgets them all. Does nothing when no state was stored for this ObjectDB.
        /// </summary>
        private static void RestoreDirectWeaponRecipes(ObjectDB objectDatabase)
        {
            if (!WeaponRecipeStates.TryGetValue(objectDatabase, out var states))
            {
                return;
            }

            foreach (var state in states)
            {
                if (state.Key != null && objectDatabase.m_recipes.Contains(state.Key))
                {
                    state.Key.m_noCraftOnlyUpgrade = state.Value;
                }
            }

            states.Clear();
        }

        private static void RemoveCastRecipe(ObjectDB objectDatabase)
        {
            // Matches by recipe name, so it also removes a cast recipe added by an earlier call.
            objectDatabase.m_recipes.RemoveAll(recipe => recipe != null && recipe.name == CastRecipeName);
        }

        private static ItemDrop GetItem(ObjectDB objectDatabase, string prefabName)
        {
            return objectDatabase.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
        }

        /// <summary>
        /// Adds the new mould to a drop table at most once, and only when the table already lists
        /// the vanilla sword mould. Tables that are empty or already hold the mould are left alone,
        /// as are all tables while the feature is disabled.
        /// </summary>
        internal static void AddMoldToLoot(DropTable table)
        {
            if (!IsFeatureEnabled() || table?.m_drops == null || table.m_drops.Count == 0)
            {
                return;
            }

            var mold = ObjectDB.instance?.GetItemPrefab(MoldPrefabName);
            if (mold == null || table.m_drops.Any(drop => drop.m_item?.name == MoldPrefabName))
            {
                return;
            }

            // Only a vanilla mould entry with weight above zero serves as the template. For
            // example, an entry with weight 2 and stacks 1 to 1 gives the new mould weight 2 and
            // stacks 1 to 1.
            var source = table.m_drops.FirstOrDefault(drop => drop.m_item?.name == SourceMoldName && drop.m_weight > 0f);
            if (source.m_item == null)
            {
                return;
            }

            // A fresh list is assigned instead of adding to m_drops, so that a list shared with
            // the prefab is not changed. The mould gets the same weight and stack sizes as the
            // vanilla sword mould.
            table.m_drops = new List<DropTable.DropData>(table.m_drops)
            {
                new DropTable.DropData
                {
                    m_item = mold,
                    m_stackMin = source.m_stackMin,
                    m_stackMax = source.m_stackMax,
                    m_weight = source.m_weight,
                    m_dontScale = source.m_dontScale
                }
            };
        }

        internal static bool IsFeatureEnabled()
        {
            // Needs both the Dual Swords plugin and the config entry set to true; an entry that
            // was never bound counts as off.
            return HasDualSwordsMod() && StationConfig.EnableDedicatedDualSwordsMold != null && StationConfig.EnableDedicatedDualSwordsMold.Value;
        }

        private static bool HasDualSwordsMod()
        {
            // Looks up the Dual Swords GUID in BepInEx's table of loaded plugins.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DualSwordsPluginGuid);
        }

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, so each key logs at most once.
            if (Warnings.Add(key))
            {
                Plugin.Log.LogWarning(message);
            }
        }
    }
}
