/*
 * Runs the plug-in end to end in the test world. Each fact loads it through the PluginTest helpers
 * and lets the game's own calls run through the Harmony patches: ObjectDB.Awake, filling a
 * container, drops on destruction, and cooking-station slot visuals. It then checks the prefabs,
 * recipes, loot tables and log that result. Several facts change a config entry and call Reapply,
 * so they rely on the fresh config file the base class gives each fact. Facts that change shared
 * prefabs put them back in finally blocks, because those prefabs last for the whole run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using NordCastCrafting;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests;

/// <summary>One test for each thing the plug-in does, as the game and BepInEx drive it.</summary>
public class JobTests : PluginTest
{
    /// <summary>
    /// These are the four game methods whose patch owners must include the plug-in's GUID after
    /// loading; the unload fact then checks that no patch for that GUID remains.
    /// </summary>
    private static readonly MethodInfo[] PatchedMethods =
    {
        AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
        AccessTools.Method(typeof(Container), nameof(Container.AddDefaultItems)),
        AccessTools.Method(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed)),
        AccessTools.Method(typeof(CookingStation), nameof(CookingStation.SetSlotVisual))
    };

    /// <summary>
    /// Reads the two Jotunn events through their non-public static fields and returns the method
    /// name of every subscribed handler. A null delegate, meaning no subscribers, adds nothing, so
    /// after unload the result is empty.
    /// </summary>
    private static string[] Handlers()
    {
        Delegate vanillaPrefabs = (Delegate)typeof(PrefabManager).GetField(nameof(PrefabManager.OnVanillaPrefabsAvailable), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Delegate synchronized = (Delegate)typeof(SynchronizationManager).GetField(nameof(SynchronizationManager.OnConfigurationSynchronized), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // Prefab handlers come before synchronisation handlers, and the load fact's expected order
        // rests on this concatenation.
        return new[] { vanillaPrefabs, synchronized }.SelectMany(handler => handler?.GetInvocationList() ?? new Delegate[0]).Select(handler => handler.Method.Name).ToArray();
    }

    [Fact]
    public void LoadBindsAndWritesTheConfigSubscribesAndPatches()
    {
        // Only the plug-ins are loaded here, with no world, so the fact checks just the config,
        // the subscriptions and the patches.
        Plugin = GameWorld.LoadPlugins();

        string config = File.ReadAllText(Plugin.Config.ConfigFilePath);
        // The section numbers are formatted as two digits, so section 7 must appear as "[07 - " in
        // the written file.
        Assert.All(Enumerable.Range(1, 10), section => Assert.Contains($"[{section:00} - ", config));
        Assert.Equal(new[] { "Register", "OnConfigurationSynchronized" }, Handlers());
        Assert.All(PatchedMethods, method => Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(method).Owners));
        Assert.Contains("[Info   : Nord Cast Crafting] Nord Cast Crafting 1.0.0 loaded.", Log.ToString());
    }

    [Fact]
    public void MouldAndCastAreClonedNamedAndRegistered()
    {
        ObjectDB database = Load();

        GameObject mold = database.GetItemPrefab("SwordGoldDual_mold");
        GameObject cast = database.GetItemPrefab("SwordGoldDual_cast");
        Assert.Equal("Mould: Nord Dual Swords", mold.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.Equal("Cast: Nord Dual Swords", cast.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The source mould prefab keeps its own name, so cloning did not rename the template.
        Assert.Equal("$item_moldsword", GameWorld.Prefab("MoldSword").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The clone's drop prefab points back at the clone itself, so dropping the item spawns the
        // clone rather than the source.
        Assert.Same(mold, mold.GetComponent<ItemDrop>().m_itemData.m_dropPrefab);
        Assert.Same(cast, cast.GetComponent<ItemDrop>().m_itemData.m_dropPrefab);
        Assert.Same(mold, PrefabManager.Instance.GetPrefab("SwordGoldDual_mold"));
        Assert.Contains(Foundry().m_conversion, conversion => conversion.m_from == cast.GetComponent<ItemDrop>());
    }

    [Fact]
    public void CastAndMouldItemsGetTheirEmbeddedIcons()
    {
        ObjectDB database = Load();

        foreach (string item in new[] { "SwordGoldDual_cast", "SwordGoldDual_mold", "VAGold_dualaxes_cast", "VAknife_gold_mold" })
        {
            // Each listed item carries exactly one icon, and it must be 64 by 64.
            Sprite icon = Assert.Single(database.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
            Assert.Equal((64f, 64f), (icon.rect.width, icon.rect.height));
            Assert.Contains($"Applied custom icon to {item}.", Log.ToString());
        }
    }

    [Fact]
    public void CastRecipeReplacesDirectCraftingUntilTheSettingIsOff()
    {
        ObjectDB database = Load();

        Recipe cast = Assert.Single(database.m_recipes, recipe => recipe.name == "Recipe_SwordGoldDual_cast_NordCastCrafting");
        // The resources hold one mould, 24 Gold and 12 Frostwood, none of them scaling with
        // upgrade level.
        Assert.Equal(new[] { ("SwordGoldDual_mold", 1, 0), ("Gold", 24, 0), ("Frostwood", 12, 0) }, cast.m_resources.Select(resource => (resource.m_resItem.name, resource.m_amount, resource.m_amountPerLevel)));
        Recipe[] weapon = database.m_recipes.Where(recipe => recipe.m_item.name == "SwordGoldDual").ToArray();
        // While the cast route exists, every recipe that produces the weapon only upgrades it.
        Assert.All(weapon, recipe => Assert.True(recipe.m_noCraftOnlyUpgrade));
        CookingStation.ItemConversion conversion = Assert.Single(Foundry().m_conversion);
        Assert.Equal(("SwordGoldDual_cast", "SwordGoldDual", 50f), (conversion.m_from.name, conversion.m_to.name, conversion.m_cookTime));

        // With the setting off, the cast recipe and conversion go. Only the first weapon recipe
        // becomes craftable again; the second stays upgrade-only. So the flags are restored per
        // recipe, not cleared for all of them.
        StationConfig.EnableDedicatedDualSwordsMold.Value = false;
        Reapply();

        Assert.DoesNotContain(cast, database.m_recipes);
        Assert.Equal(new[] { false, true }, weapon.Select(recipe => recipe.m_noCraftOnlyUpgrade));
        Assert.Empty(Foundry().m_conversion);

        // Without a Frost Foundry the cast could not be turned into the weapon, so it stays directly craftable.
        Foundry().gameObject.name = "piece_FrostFoundry_gone";
        // Renaming the foundry prefab hides it from lookup by name. The finally block puts the
        // name back because the prefab is shared by every later fact.
        try
        {
            StationConfig.EnableDedicatedDualSwordsMold.Value = true;
            Reapply();
        }
        finally
        {
            Foundry().gameObject.name = "piece_FrostFoundry";
        }

        // Without a findable foundry, re-enabling the mould leaves the weapon directly craftable.
        Assert.False(weapon[0].m_noCraftOnlyUpgrade);
    }

    [Fact]
    public void CastRecipesSortJustBelowTheOthersUntilSortingIsOff()
    {
        ObjectDB database = Load();

        string[] order = { "KeysGoldUncooked", "ArmorGoldHeavyChestUncooked", "StaffFrostOrbsUncooked", "SwordGoldUncooked", "VAGold_dualaxes_cast", "VAknife_gold_cast", "SwordGoldDual_cast" };
        // The cast-style recipes take weights 84 to 99 in this order, while an unrelated recipe
        // keeps 100.
        Assert.Equal(new[] { 84, 86, 95, 96, 97, 98, 99 }, order.Select(output => RecipeFor(database, output).m_listSortWeight));
        Assert.Equal(100, RecipeFor(database, "Club").m_listSortWeight);

        StationConfig.EnableCastRecipeSorting.Value = false;
        Reapply();

        // With sorting off, every recipe is back at 100, including those that were raised.
        Assert.All(database.m_recipes, recipe => Assert.Equal(100, recipe.m_listSortWeight));
    }

    [Fact]
    public void GroupsTakeTheConfiguredStationAndLevel()
    {
        // Only group 07 is configured, to Forge at level 2. The key recipe in another group keeps
        // blackforge at 1, and Club, outside every group, keeps the workbench.
        ObjectDB database = Load("[07 - Melee Weapon Casts]\nCrafting Station = Forge\nRequired Station Level = 2\n");

        Assert.Equal(("forge", 2), (RecipeFor(database, "SwordGoldUncooked").m_craftingStation.name, RecipeFor(database, "SwordGoldUncooked").m_minStationLevel));
        Assert.Equal(("blackforge", 1), (RecipeFor(database, "KeysGoldUncooked").m_craftingStation.name, RecipeFor(database, "KeysGoldUncooked").m_minStationLevel));
        Assert.Equal(("piece_workbench", 1), (RecipeFor(database, "Club").m_craftingStation.name, RecipeFor(database, "Club").m_minStationLevel));
    }

    [Fact]
    public void ServerSynchronisationReappliesToTheLiveObjectDB()
    {
        ObjectDB database = Load("[07 - Melee Weapon Casts]\nCrafting Station = Forge\nRequired Station Level = 2\n");
        File.WriteAllText(ServerConfigPath, "[07 - Melee Weapon Casts]\nCrafting Station = Black Forge\nRequired Station Level = 4\n[08 - Magic Weapon Casts]\nCrafting Station = Workbench\nRequired Station Level = 3\n");

        // Applying the server file and stepping frames must change the ObjectDB that Load
        // returned, not a new one.
        SynchronizationManager.ApplyServerConfig(Plugin.PluginGuid, ServerConfigPath);
        GameWorld.StepFrames();

        // Group 07 is back on its defaults, so the recipe's first remembered station returns.
        Assert.Equal(("blackforge", 1), (RecipeFor(database, "SwordGoldUncooked").m_craftingStation.name, RecipeFor(database, "SwordGoldUncooked").m_minStationLevel));
        // Group 08 takes the server's choice: the workbench at level 3.
        Assert.Equal(("piece_workbench", 3), (RecipeFor(database, "StaffFrostOrbsUncooked").m_craftingStation.name, RecipeFor(database, "StaffFrostOrbsUncooked").m_minStationLevel));
    }

    [Fact]
    public void LootWithTheSwordMouldGetsTheDualSwordsMouldOnce()
    {
        Load();
        Container container = Instantiate<Container>("TreasureChest");
        DropOnDestroyed destructible = Instantiate<DropOnDestroyed>("Ruins");

        // Filling the chest twice must still add the dual mould only once.
        container.AddDefaultItems();
        container.AddDefaultItems();
        destructible.OnDestroyed();

        foreach (DropTable table in new[] { container.m_defaultItems, destructible.m_dropWhenDestroyed })
        {
            DropTable.DropData added = Assert.Single(table.m_drops, drop => drop.m_item.name == "SwordGoldDual_mold");
            // The added entry drops exactly one item at half weight and is not scaled. The count
            // of 3 is the two original entries plus this one; the unload fact shows 2 without the
            // patch.
            Assert.Equal((1, 1, 0.5f, true), (added.m_stackMin, added.m_stackMax, added.m_weight, added.m_dontScale));
            Assert.Equal(3, table.m_drops.Count);
        }
    }

    [Fact]
    public void FoundryShowsTheWeaponsGroundModelWithoutShadows()
    {
        Load();
        CookingStation foundry = Foundry();

        // Emptying the slot first gives a known start. The second call with the same item must
        // reuse the shown child rather than add another, and Frame.Step lets deferred destroys
        // finish before the check.
        foundry.SetSlotVisual(0, "");
        foundry.SetSlotVisual(0, "SwordGoldDual");
        Frame.Step();
        Transform shown = foundry.m_slots[0].GetChild(0);
        foundry.SetSlotVisual(0, "SwordGoldDual");
        Frame.Step();

        Assert.Equal(1, foundry.m_slots[0].childCount);
        Assert.Same(shown, foundry.m_slots[0].GetChild(0));
        Renderer renderer = Assert.Single(shown.gameObject.GetComponentsInChildren<Renderer>(true));
        // The shown object is named after the weapon, and its single renderer, "blades", casts no
        // shadow.
        Assert.Equal(("SwordGoldDual", "blades", ShadowCastingMode.Off), (shown.name, renderer.name, renderer.shadowCastingMode));
    }

    [Fact]
    public void UnloadUnsubscribesAndUnpatches()
    {
        Load();
        Container container = Instantiate<Container>("TreasureChest");

        // Destroying the plug-in's object and stepping a frame must remove its handlers and
        // patches. After that the chest fills with only its two original drops.
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Frame.Step();
        container.AddDefaultItems();

        Assert.Empty(Handlers());
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Equal(2, container.m_defaultItems.m_drops.Count);
    }

    /// <summary>
    /// Instantiates a fresh copy of the named test-world prefab and returns the requested component
    /// on it.
    /// </summary>
    private static T Instantiate<T>(string prefab) => UnityEngine.Object.Instantiate(GameWorld.Prefab(prefab)).GetComponent<T>();
}
