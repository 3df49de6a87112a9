/*
 * Defines the configuration for the cast recipes: a crafting station and a required level for each
 * group of outputs, and toggles for recipe sorting and the dual swords mold. Bind creates the
 * entries. TryGetSettings then finds a recipe's group by output prefab name and reports either the
 * chosen station and level or "Original" when both match the group defaults. TryGetPrefab turns a
 * station display name into a prefab name. Until Bind runs, the groups have no entries, so
 * TryGetSettings returns false for every output.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace NordCastCrafting;

internal static class StationConfig
{
	private const string StationDescriptionFormat = "Crafting station used for the {0}.";
	private const string LevelDescriptionFormat = "Required crafting station level for every cast recipe in this group (1-7). Consider that not all stations have the same maximum level.";

	/// <summary>
	/// Allowed values for each group's level entry.
	/// </summary>
	private static readonly int[] StationLevels = { 1, 2, 3, 4, 5, 6, 7 };

	/// <summary>
	/// Allowed values for each station entry; each one is a key in StationPrefabs, so any accepted
	/// choice resolves to a prefab.
	/// </summary>
	private static readonly string[] StationChoices =
	{
		"Artisan Table",
		"Black Forge",
		"Forge",
		"Galdr Table",
		"Workbench"
	};

	private static readonly Dictionary<string, string> StationPrefabs = new Dictionary<string, string>
	{
		["Workbench"] = "piece_workbench",
		["Forge"] = "forge",
		["Artisan Table"] = "piece_artisanstation",
		["Black Forge"] = "blackforge",
		["Galdr Table"] = "piece_magetable"
	};

	/// <summary>
	/// Static initializers run in textual order, so Groups must come before GroupsByOutput, which
	/// reads it.
	/// </summary>
	private static readonly RecipeStationGroup[] Groups = CreateGroups();
	private static readonly Dictionary<string, RecipeStationGroup> GroupsByOutput = CreateOutputMap();

	/// <summary>
	/// Both toggles stay null until Bind runs, so callers check for null before reading Value.
	/// </summary>
	internal static ConfigEntry<bool> EnableCastRecipeSorting { get; private set; }
	internal static ConfigEntry<bool> EnableDedicatedDualSwordsMold { get; private set; }

	internal static void Bind(ConfigFile config)
	{
		// One list instance is shared by every group's station entry.
		AcceptableValueList<string> stationValues = new AcceptableValueList<string>(StationChoices);

		// Uses the same section name as the dual swords group, so the toggle and that group's
		// station settings appear together.
		EnableDedicatedDualSwordsMold = config.BindConfig(
			"10 - Dual Swords Casts (requires Dual Swords mod)",
			"Enable Dedicated Dual Swords Mold",
			true,
			"When enabled, this option replaces the Nord Dual Sword direct craft recipe with one that matches how other Nord weapons are created using a Mould and Cast. You first craft a Cast: Nord Dual Swords using a Mould: Nord Dual Swords (acquired from the normal mould loot sources), 24 Bloodgold, and 12 Timberwood, then harden it into the actual weapon in the Frost Foundry. This hides the Dual Swords mod's direct craft recipe but keeps its upgrade recipe.");

		foreach (RecipeStationGroup group in Groups)
		{
			// Each group gets its own section, using the same key names in every group.
			group.Station = config.BindConfig(
				group.Section,
				"Crafting Station",
				group.DefaultStation,
				string.Format(StationDescriptionFormat, group.DescriptionItems),
				true,
				null,
				stationValues);
			group.Level = config.BindConfig(
				group.Section,
				"Required Station Level",
				group.DefaultLevel,
				LevelDescriptionFormat,
				true,
				null,
				new AcceptableValueList<int>(StationLevels));
		}

		EnableCastRecipeSorting = config.BindConfig(
			"01 - Cast Recipe Sorting",
			"Enable Cast Recipe Sorting",
			true,
			"When enabled, groups the cast recipes together at the top of the crafting bench's recipe list.");

		// Writes the bound entries and their defaults to the config file.
		config.Save();
	}

	/// <summary>
	/// Example: the heavy armor group at Black Forge and level 4 gives "Original" and 0; changing
	/// only the level to 5 gives "Black Forge" and 5.
	/// </summary>
	internal static bool TryGetSettings(string outputPrefab, out string station, out int level)
	{
		if (GroupsByOutput.TryGetValue(outputPrefab, out RecipeStationGroup group)
			&& group.Station != null
			&& group.Level != null)
		{
			if (group.Station.Value == group.DefaultStation && group.Level.Value == group.DefaultLevel)
			{
				station = "Original";
				level = 0;
				return true;
			}

			station = group.Station.Value;
			level = group.Level.Value;
			return true;
		}

		// Unknown or unbound outputs still get values for the out parameters, but the false result
		// tells callers to skip the recipe.
		station = "Original";
		level = 0;
		return false;
	}

	internal static bool TryGetPrefab(string choice, out string prefabName)
	{
		return StationPrefabs.TryGetValue(choice, out prefabName);
	}

	private static RecipeStationGroup[] CreateGroups()
	{
		return new[]
		{
			new RecipeStationGroup("02 - Intricate Key Cast", "Black Forge", 4, "Intricate Key cast", "KeysGoldUncooked"),
			new RecipeStationGroup("03 - Heavy Armor Casts", "Black Forge", 4, "Breastplate, Trousers, and Helmet of the Protector casts", "ArmorGoldHeavyChestUncooked", "ArmorGoldHeavyLegsUncooked", "ArmorGoldHeavyHelmetUncooked"),
			new RecipeStationGroup("04 - Medium Armor Casts", "Black Forge", 4, "Chestpiece, Trousers, and Hood of the Vanguard casts", "ArmorGoldMediumChestUncooked", "ArmorGoldMediumLegsUncooked", "ArmorGoldMediumHelmetUncooked"),
			new RecipeStationGroup("05 - Caster Armor Casts", "Galdr Table", 4, "Robes, Trousers, and Headdress of the Caller casts", "ArmorGoldMageChestUncooked", "ArmorGoldMageLegsUncooked", "ArmorGoldMageHelmetUncooked"),
			new RecipeStationGroup("06 - Shield Casts", "Black Forge", 4, "Buckler, Round, and Tower Shield casts", "ShieldBucklerGoldUncooked", "ShieldRoundGoldUncooked", "ShieldTowerGoldUncooked"),
			new RecipeStationGroup("07 - Melee Weapon Casts", "Black Forge", 4, "Atgeir, Axe, Bow, Crossbow, Dagger, Greataxe, Greatsword, Knucklechains, Mace, Sledge, Spear, and Sword casts", "AtgeirGoldUncooked", "AxeGoldUncooked", "BowGoldUncooked", "CrossbowGoldUncooked", "KnifeGoldUncooked", "BattleaxeGoldUncooked", "THSwordGoldUncooked", "FistGoldUncooked", "MaceGoldUncooked", "SledgeGoldUncooked", "SpearGoldUncooked", "SwordGoldUncooked"),
			new RecipeStationGroup("08 - Magic Weapon Casts", "Galdr Table", 4, "Northern Vengeance, Echo Spike, Spirit Caller, and Lightning Strike casts", "StaffFrostOrbsUncooked", "StaffOrbofAhriUncooked", "StaffSpiritCallerUncooked", "StaffThunderbloodUncooked"),
			new RecipeStationGroup("09 - Valheim Armory Casts (requires Valheim Armory mod)", "Black Forge", 4, "Nord Dualaxes and Nord Daggers cast recipes", "VAGold_dualaxes_cast", "VAknife_gold_cast"),
			new RecipeStationGroup("10 - Dual Swords Casts (requires Dual Swords mod)", "Black Forge", 4, "Dual Swords cast", "SwordGoldDual_cast")
		};
	}

	/// <summary>
	/// Maps each output to its group; if an output were listed twice, the later group would win.
	/// </summary>
	private static Dictionary<string, RecipeStationGroup> CreateOutputMap()
	{
		Dictionary<string, RecipeStationGroup> map = new Dictionary<string, RecipeStationGroup>();
		foreach (RecipeStationGroup group in Groups)
		{
			foreach (string output in group.Outputs)
			{
				map[output] = group;
			}
		}

		return map;
	}

	/// <summary>
	/// Holds a group's fixed defaults and output list together with the config entries that Bind
	/// attaches later.
	/// </summary>
	private sealed class RecipeStationGroup
	{
		internal readonly string Section;
		internal readonly string DefaultStation;
		internal readonly int DefaultLevel;
		internal readonly string DescriptionItems;
		internal readonly string[] Outputs;
		internal ConfigEntry<string> Station;
		internal ConfigEntry<int> Level;

		internal RecipeStationGroup(string section, string defaultStation, int defaultLevel, string descriptionItems, params string[] outputs)
		{
			Section = section;
			DefaultStation = defaultStation;
			DefaultLevel = defaultLevel;
			DescriptionItems = descriptionItems;
			Outputs = outputs;
		}
	}
}
