// The game's and BepInEx's part of running the plug-in, with a stand-in for the Dual Swords mod:
// makes the game's prefabs, loads the plug-ins, loads a world and steps frames. Nothing here does
// the plug-in's work.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using NordCastCrafting;
using UnityEngine;

namespace Example;

/// <summary>Stand-in for the Dual Swords mod: it brings SwordGoldDual and its two recipes.</summary>
[BepInPlugin(Guid, "Dual Swords", "1.0.0")]
public sealed class DualSwordsMod : BaseUnityPlugin
{
    public const string Guid = "dev.example.dualswords";
}

public static class GameWorld
{
    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    public static GameObject Prefab(string name) => Prefabs[name];

    /// <summary>Loads the Dual Swords mod stand-in (when asked), then the plug-in, then raises the vanilla-prefab event.</summary>
    public static Plugin LoadPlugins(bool dualSwords = true)
    {
        CreatePrefabs();
        if (dualSwords)
        {
            new GameObject("DualSwords").AddComponent<DualSwordsMod>();
        }

        Plugin plugin = new GameObject("NordCastCrafting").AddComponent<Plugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        return plugin;
    }

    /// <summary>Leaves any earlier world, wakes a new ObjectDB and then ZNetScene, and steps frames until the plug-in has applied.</summary>
    public static ObjectDB LoadWorld()
    {
        if (ObjectDB.instance != null)
        {
            Object.Destroy(ObjectDB.instance.gameObject);
        }

        // SwordGoldDual and its recipes belong to the Dual Swords mod and join a world only with it.
        bool dualSwords = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DualSwordsMod.Guid);
        var world = new GameObject("_GameMain");
        world.SetActive(false);
        ObjectDB database = world.AddComponent<ObjectDB>();
        database.m_items.AddRange(Prefabs.Values.Where(prefab => prefab.GetComponent<ItemDrop>() != null && (dualSwords || prefab.name != "SwordGoldDual")));
        database.m_recipes.AddRange(new[]
        {
            CreateRecipe("Club", "piece_workbench", 1, ("Frostwood", 2)),
            CreateRecipe("KeysGoldUncooked", "blackforge", 1, ("Gold", 10)),
            CreateRecipe("ArmorGoldHeavyChestUncooked", "blackforge", 1, ("Gold", 20)),
            CreateRecipe("StaffFrostOrbsUncooked", "blackforge", 1, ("Gold", 16), ("Frostwood", 8)),
            CreateRecipe("SwordGoldUncooked", "blackforge", 1, ("MoldSword", 1), ("Gold", 16), ("Frostwood", 6)),
            CreateRecipe("VAGold_dualaxes_cast", "blackforge", 1, ("VAGold_dualaxes_mold", 1), ("Gold", 20)),
            CreateRecipe("VAknife_gold_cast", "blackforge", 1, ("VAknife_gold_mold", 1), ("Gold", 8))
        });
        if (dualSwords)
        {
            database.m_recipes.Add(CreateRecipe("SwordGoldDual", "forge", 2, ("Gold", 30), ("Frostwood", 10)));
            Recipe upgrade = CreateRecipe("SwordGoldDual", "forge", 2, ("Gold", 10));
            upgrade.m_noCraftOnlyUpgrade = true;
            database.m_recipes.Add(upgrade);
        }

        world.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);
        world.SetActive(true);
        StepFrames();

        return database;
    }

    /// <summary>Steps frames until no coroutine waits, that is until the plug-in has applied.</summary>
    public static void StepFrames()
    {
        while (Frame.Step())
        {
        }
    }

    /// <summary>The game's prefabs, made once per run as the game does at start.</summary>
    private static void CreatePrefabs()
    {
        if (Prefabs.Count > 0)
        {
            return;
        }

        foreach (string name in new[] { "MoldSword", "SwordGoldUncooked", "Gold", "Frostwood", "KeysGoldUncooked", "StaffFrostOrbsUncooked", "ArmorGoldHeavyChestUncooked", "Club", "VAGold_dualaxes_cast", "VAGold_dualaxes_mold", "VAknife_gold_cast", "VAknife_gold_mold", "SwordGoldDual" })
        {
            ItemDrop item = Add(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_itemData.m_dropPrefab = item.gameObject;
        }

        var groundModel = new GameObject("ground_model");
        groundModel.transform.parent = Prefab("SwordGoldDual").transform;
        new GameObject("blades").AddComponent<Renderer>().transform.parent = groundModel.transform;
        foreach (string name in new[] { "piece_workbench", "forge", "piece_artisanstation", "blackforge", "piece_magetable" })
        {
            Add(name).AddComponent<CraftingStation>();
        }

        CookingStation foundry = Add("piece_FrostFoundry").AddComponent<CookingStation>();
        foundry.m_slots = new[] { "slot0", "slot1" }.Select(slot => new GameObject(slot).transform).ToArray();
        foreach (Transform slot in foundry.m_slots)
        {
            slot.parent = foundry.transform;
        }

        Add("TreasureChest").AddComponent<Container>().m_defaultItems.m_drops = Drops();
        Add("Ruins").AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops = Drops();
    }

    private static List<DropTable.DropData> Drops()
    {
        return new List<DropTable.DropData>
        {
            new DropTable.DropData { m_item = Prefab("Gold"), m_stackMin = 2, m_stackMax = 5, m_weight = 3f },
            new DropTable.DropData { m_item = Prefab("MoldSword"), m_stackMin = 1, m_stackMax = 1, m_weight = 0.5f, m_dontScale = true }
        };
    }

    private static GameObject Add(string name)
    {
        var prefab = new GameObject(name);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static Recipe CreateRecipe(string output, string station, int level, params (string Item, int Amount)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + output;
        recipe.m_item = Prefab(output).GetComponent<ItemDrop>();
        recipe.m_craftingStation = Prefab(station).GetComponent<CraftingStation>();
        recipe.m_minStationLevel = level;
        recipe.m_resources = resources.Select(resource => new Piece.Requirement { m_resItem = Prefab(resource.Item).GetComponent<ItemDrop>(), m_amount = resource.Amount }).ToArray();
        return recipe;
    }
}
