/*
 * Reassigns the crafting station, required station level and list sort weight of the supported
 * cast recipes once the game's object database and scene are ready. A Harmony postfix on
 * ObjectDB.Awake, or a later call to ApplyConfiguredStations, starts a coroutine that waits for
 * ZNetScene. It then updates icons and the dual sword mold recipe, regroups sort weights, and
 * applies each recipe's choice from StationConfig. The static dictionaries hold the first values
 * seen for each recipe, so each rerun starts again from those values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NordCastCrafting;

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class RecipeStationSwap
{
	/// <summary>
	/// Number of weight slots reserved below the other recipes; every group index in
	/// RecipeSortGroups has to stay in 0 to 15 to land inside that block.
	/// </summary>
	private const int SortGroupCount = 16;

	// Keyed by output and recipe name, so a single and a bulk recipe for one item keep their own values.
	private static readonly Dictionary<(string, string), CraftingStation> OriginalStations = new Dictionary<(string, string), CraftingStation>();
	private static readonly Dictionary<(string, string), int> OriginalStationLevels = new Dictionary<(string, string), int>();
	private static readonly Dictionary<(string, string), int> OriginalSortWeights = new Dictionary<(string, string), int>();
	/// <summary>
	/// Prefab names already warned about; HashSet.Add returns false on a repeat, so each missing
	/// station is logged once for the life of the process.
	/// </summary>
	private static readonly HashSet<string> MissingStationWarnings = new HashSet<string>();

	/// <summary>
	/// Output prefab name to sort group, where a lower group sorts earlier; outputs that share an
	/// index, such as the weapon casts in 12, get the same weight.
	/// </summary>
	private static readonly Dictionary<string, int> RecipeSortGroups = new Dictionary<string, int>
	{
		["KeysGoldUncooked"] = 0,
		["ArmorGoldHeavyHelmetUncooked"] = 1,
		["ArmorGoldHeavyChestUncooked"] = 2,
		["ArmorGoldHeavyLegsUncooked"] = 3,
		["ArmorGoldMediumHelmetUncooked"] = 4,
		["ArmorGoldMediumChestUncooked"] = 5,
		["ArmorGoldMediumLegsUncooked"] = 6,
		["ArmorGoldMageHelmetUncooked"] = 7,
		["ArmorGoldMageChestUncooked"] = 8,
		["ArmorGoldMageLegsUncooked"] = 9,
		["ShieldBucklerGoldUncooked"] = 10,
		["ShieldRoundGoldUncooked"] = 10,
		["ShieldTowerGoldUncooked"] = 10,
		["StaffFrostOrbsUncooked"] = 11,
		["StaffOrbofAhriUncooked"] = 11,
		["StaffSpiritCallerUncooked"] = 11,
		["StaffThunderbloodUncooked"] = 11,
		["StaffIceShards"] = 11,
		["StaffShield"] = 11,
		["StaffSkeleton"] = 11,
		["StaffFireball"] = 11,
		["StaffLightning"] = 11,
		["StaffRedTroll"] = 11,
		["StaffGreenRoots"] = 11,
		["StaffClusterbomb"] = 11,
		["AtgeirGoldUncooked"] = 12,
		["AxeGoldUncooked"] = 12,
		["BattleaxeGoldUncooked"] = 12,
		["BowGoldUncooked"] = 12,
		["CrossbowGoldUncooked"] = 12,
		["FistGoldUncooked"] = 12,
		["KnifeGoldUncooked"] = 12,
		["MaceGoldUncooked"] = 12,
		["SledgeGoldUncooked"] = 12,
		["SpearGoldUncooked"] = 12,
		["SwordGoldUncooked"] = 12,
		["THSwordGoldUncooked"] = 12,
		["VAGold_dualaxes_cast"] = 13,
		["VAknife_gold_cast"] = 14,
		["SwordGoldDual_cast"] = 15
	};

	/// <summary>
	/// Priority.Last makes this postfix run after the other Awake postfixes of higher priority.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(ObjectDB __instance)
	{
		// Wait for ZNetScene before applying the player's station choice.
		__instance.StartCoroutine(ApplyAfterDatabaseSetup(__instance));
	}

	/// <summary>
	/// Does nothing when no ObjectDB exists yet.
	/// </summary>
	internal static void ApplyConfiguredStations()
	{
		if (ObjectDB.instance != null)
		{
			ObjectDB.instance.StartCoroutine(ApplyAfterDatabaseSetup(ObjectDB.instance));
		}
	}

	private static IEnumerator ApplyAfterDatabaseSetup(ObjectDB objectDatabase)
	{
		while (ZNetScene.instance == null)
		{
			yield return null;
		}

		yield return null;

		List<Recipe> recipes = objectDatabase.m_recipes;
		CastIcons.Apply(objectDatabase.m_items);
		DualSwordMold.ApplyRecipe(objectDatabase);
		// Sort weights are handled for every recipe, including those with no station settings.
		ApplyRecipeSortWeights(recipes);
		int appliedRecipes = 0;

		foreach (Recipe recipe in recipes)
		{
			string outputName = recipe?.m_item?.gameObject?.name;
			// Null recipes, recipes with no output and outputs with no station group are left
			// untouched.
			if (string.IsNullOrEmpty(outputName) || !StationConfig.TryGetSettings(outputName, out string choice, out int configuredLevel))
			{
				continue;
			}

			// Must come before the apply step, because the "Original" and restore paths index
			// these dictionaries and would throw KeyNotFoundException on a missing key.
			RememberOriginalStation(outputName, recipe);

			if (ApplyStationChoice(outputName, recipe, choice, configuredLevel))
			{
				appliedRecipes++;
			}
		}

		Plugin.Log.LogInfo($"Applied station settings to {appliedRecipes} supported recipes.");
	}

	private static void RememberOriginalStation(string outputName, Recipe recipe)
	{
		// Keep the first captured values so "Original" restores the recipe's initial station.
		if (!OriginalStations.ContainsKey((outputName, recipe.name)))
		{
			OriginalStations[(outputName, recipe.name)] = recipe.m_craftingStation;
			OriginalStationLevels[(outputName, recipe.name)] = recipe.m_minStationLevel;
		}
	}

	private static bool ApplyStationChoice(string outputName, Recipe recipe, string choice, int configuredLevel)
	{
		// TryGetSettings gives "Original" when both settings match the group defaults, so default
		// settings bring back the captured station and level.
		if (choice == "Original")
		{
			recipe.m_craftingStation = OriginalStations[(outputName, recipe.name)];
			recipe.m_minStationLevel = OriginalStationLevels[(outputName, recipe.name)];
			return true;
		}

		// A choice with no prefab mapping returns false and leaves the recipe's current station
		// and level as they are.
		if (!StationConfig.TryGetPrefab(choice, out string stationPrefab))
		{
			return false;
		}

		CraftingStation station = ZNetScene.instance?.GetPrefab(stationPrefab)?.GetComponent<CraftingStation>();
		if (station == null)
		{
			if (MissingStationWarnings.Add(stationPrefab))
			{
				Plugin.Log.LogWarning($"Could not find crafting station {stationPrefab}; affected recipes keep their original station.");
			}

			// Undoes any station set on an earlier run, so the recipe falls back to its captured
			// station and not to the last choice.
			RestoreOriginalStation(outputName, recipe);
			return false;
		}

		recipe.m_craftingStation = station;
		recipe.m_minStationLevel = configuredLevel;
		return true;
	}

	private static void RestoreOriginalStation(string outputName, Recipe recipe)
	{
		recipe.m_craftingStation = OriginalStations[(outputName, recipe.name)];
		recipe.m_minStationLevel = OriginalStationLevels[(outputName, recipe.name)];
	}

	private static void ApplyRecipeSortWeights(List<Recipe> recipes)
	{
		foreach (Recipe recipe in recipes)
		{
			string outputName = recipe?.m_item?.gameObject?.name;
			if (string.IsNullOrEmpty(outputName))
			{
				continue;
			}

			// The first run records each weight, and later runs reset it, so turning sorting off
			// brings back the recorded weights.
			if (!OriginalSortWeights.ContainsKey((outputName, recipe.name)))
			{
				OriginalSortWeights[(outputName, recipe.name)] = recipe.m_listSortWeight;
			}
			else
			{
				recipe.m_listSortWeight = OriginalSortWeights[(outputName, recipe.name)];
			}
		}

		if (StationConfig.EnableCastRecipeSorting == null || !StationConfig.EnableCastRecipeSorting.Value)
		{
			return;
		}

		// Takes the lowest weight among recipes outside the cast groups, ignoring recipes with no
		// item; with no such recipe it uses 0.
		int lowestOtherWeight = recipes
			.Where(recipe => recipe?.m_item != null && !RecipeSortGroups.ContainsKey(recipe.m_item.gameObject.name))
			.Select(recipe => recipe.m_listSortWeight)
			.DefaultIfEmpty(0)
			.Min();
		// Cast groups take the 16 weights just below that base, e.g. a lowest of 0 gives -16 to -1,
		// so group 0 sorts first. Near int.MinValue the start is clamped to avoid overflow, and
		// groups then share values with other recipes.
		int startWeight = lowestOtherWeight > int.MinValue + SortGroupCount
			? lowestOtherWeight - SortGroupCount
			: int.MinValue;

		foreach (Recipe recipe in recipes)
		{
			string outputName = recipe?.m_item?.gameObject?.name;
			if (!string.IsNullOrEmpty(outputName) && RecipeSortGroups.TryGetValue(outputName, out int group))
			{
				// Example: a lowest other weight of 5 gives a start of -11, so group 0 gets -11
				// and group 12 gets 1, both below 5.
				recipe.m_listSortWeight = startWeight + group;
			}
		}
	}
}
