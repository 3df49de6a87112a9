/*
 * Checks the rules behind the jobs one branch at a time. These cover the station settings read
 * from config, the fallback when a station prefab is missing, cast recipes built from a template,
 * repeated applies, running without the dual swords mod, loot tables that need no change, slot
 * visuals without a ground model, and icon application that skips entries. Each fact loads through
 * PluginTest, then changes the world or config and calls Reapply or the rule directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using NordCastCrafting;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void StationSettingsAreOriginalForDefaultsTheChoiceWhenChangedAndFalseOutsideTheGroups()
    {
        // Group 02 sets only its station and reports Forge at level 4. Group 03 sets only its
        // level and reports Black Forge at level 2. Group 04 reports Original at level 0, and
        // Club, outside every group, reports false.
        Load("[02 - Intricate Key Cast]\nCrafting Station = Forge\n[03 - Heavy Armor Casts]\nRequired Station Level = 2\n[04 - Medium Armor Casts]\nCrafting Station = Anvil\n");

        Assert.Equal((true, "Forge", 4), Settings("KeysGoldUncooked"));
        Assert.Equal((true, "Black Forge", 2), Settings("ArmorGoldHeavyChestUncooked"));
        Assert.Equal((true, "Original", 0), Settings("ArmorGoldMediumChestUncooked"));
        Assert.Equal((false, "Original", 0), Settings("Club"));
    }

    [Fact]
    public void MissingStationPrefabWarnsOnceAndRestoresTheOriginal()
    {
        ObjectDB database = Load("[08 - Magic Weapon Casts]\nCrafting Station = Forge\nRequired Station Level = 3\n");
        Assert.Equal("forge", RecipeFor(database, "StaffFrostOrbsUncooked").m_craftingStation.name);

        // After forge is removed from the scene's prefabs, two reapplies restore blackforge at
        // level 1 and log the warning exactly once.
        ZNetScene.instance.m_prefabs.RemoveAll(prefab => prefab.name == "forge");
        Reapply();
        Reapply();

        Recipe recipe = RecipeFor(database, "StaffFrostOrbsUncooked");
        Assert.Equal(("blackforge", 1), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
        Assert.Equal(1, Count("Could not find crafting station forge"));
    }

    [Fact]
    public void TemplateWithoutFrostwoodBuildsNoCastRecipeAndLeavesTheWeaponCraftable()
    {
        ObjectDB database = Load();
        StationConfig.EnableDedicatedDualSwordsMold.Value = false;
        Reapply();
        Recipe template = RecipeFor(database, "SwordGoldUncooked");
        // Removing Frostwood from the template recipe means re-enabling the mould builds no cast
        // recipe and leaves the weapon craftable.
        template.m_resources = template.m_resources.Where(resource => resource.m_resItem.name != "Frostwood").ToArray();

        StationConfig.EnableDedicatedDualSwordsMold.Value = true;
        Reapply();

        Assert.DoesNotContain(database.m_recipes, recipe => recipe.m_item.name == "SwordGoldDual_cast");
        Assert.False(RecipeFor(database, "SwordGoldDual").m_noCraftOnlyUpgrade);
    }

    [Fact]
    public void ApplyingTwiceLeavesOneCastRecipeAndOneFoundryConversion()
    {
        ObjectDB database = Load();
        // A second apply must not duplicate the cast recipe or the foundry conversion.
        Reapply();

        Assert.Single(database.m_recipes, recipe => recipe.m_item.name == "SwordGoldDual_cast");
        Assert.Single(Foundry().m_conversion);
    }

    [Fact]
    public void WithoutTheDualSwordsModNothingIsRegisteredOrChanged()
    {
        ObjectDB database = Load(dualSwords: false);
        Container container = Object.Instantiate(GameWorld.Prefab("TreasureChest")).GetComponent<Container>();
        container.AddDefaultItems();

        // Without the mod, nothing is logged as registered, no cast recipe exists, and the chest
        // keeps its two original drops.
        Assert.DoesNotContain("Registered", Log.ToString());
        Assert.DoesNotContain(database.m_recipes, recipe => recipe.m_item.name == "SwordGoldDual_cast");
        Assert.Equal(2, container.m_defaultItems.m_drops.Count);
    }

    [Fact]
    public void LootWithoutTheSwordMouldOrWithTheDualMouldStaysAsItIs()
    {
        Load();
        DropTable.DropData Drop(string item) => new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(item), m_weight = 1f };
        // The three tables are empty, holding no sword mould, and already holding the dual mould.
        // Each must keep the same list instance and the same count.
        var tables = new[]
        {
            new DropTable(),
            new DropTable { m_drops = { Drop("Gold") } },
            new DropTable { m_drops = { Drop("MoldSword"), Drop("SwordGoldDual_mold") } }
        };

        foreach (DropTable table in tables)
        {
            List<DropTable.DropData> drops = table.m_drops;
            int count = drops.Count;
            DualSwordMold.AddMoldToLoot(table);
            Assert.Same(drops, table.m_drops);
            Assert.Equal(count, drops.Count);
        }
    }

    [Fact]
    public void WeaponWithoutGroundModelKeepsThePlainModel()
    {
        Load();
        Transform weapon = GameWorld.Prefab("SwordGoldDual").transform;
        Transform groundModel = weapon.Find("ground_model");
        // The ground model is detached from the shared weapon prefab only for this draw, and the
        // finally block reattaches it.
        groundModel.parent = null;
        try
        {
            Foundry().SetSlotVisual(1, "");
            Foundry().SetSlotVisual(1, "SwordGoldDual");
            Frame.Step();
        }
        finally
        {
            groundModel.parent = weapon;
        }

        Transform shown = Foundry().m_slots[1].GetChild(0);
        Assert.Equal((1, "SwordGoldDual"), (Foundry().m_slots[1].childCount, shown.name));
        // Without a ground model, the slot still shows one child named after the weapon, and that
        // child has no renderers at all.
        Assert.Empty(shown.gameObject.GetComponentsInChildren<Renderer>(true));
    }

    [Fact]
    public void IconsSkipPrefabsWithoutItemDropMissingResourcesAndUnlistedItems()
    {
        Load();
        // The private icon map is read through reflection and a Gold entry is added that points at
        // a resource that is not embedded. The finally block removes it so later facts see the
        // original map.
        var resources = (Dictionary<string, string>)typeof(CastIcons).GetField("IconResources", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        var withoutItemDrop = new GameObject("VAknife_gold_cast");
        GameObject club = GameWorld.Prefab("Club");
        GameObject gold = GameWorld.Prefab("Gold");
        resources["Gold"] = "NordCastCrafting.CustomIcons.Missing.png";
        try
        {
            // These three cover a bare object with a listed name but no ItemDrop, Club, which is
            // not listed, and Gold, whose resource is missing.
            CastIcons.Apply(new[] { withoutItemDrop, club, gold });
        }
        finally
        {
            resources.Remove("Gold");
            Object.Destroy(withoutItemDrop);
        }

        Assert.Contains("Could not apply cast icon to VAknife_gold_cast: prefab has no ItemDrop component.", Log.ToString());
        Assert.Contains("Embedded cast icon resource was not found: NordCastCrafting.CustomIcons.Missing.png.", Log.ToString());
        Assert.Empty(club.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
        Assert.Empty(gold.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
    }

    /// <summary>
    /// Packs TryGetSettings' result and both out values into one tuple for single-line assertions.
    /// </summary>
    private static (bool, string, int) Settings(string output)
    {
        bool found = StationConfig.TryGetSettings(output, out string station, out int level);
        return (found, station, level);
    }
}
