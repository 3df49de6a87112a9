// The start: loads the plug-in as the game and BepInEx would, loads a world and prints what the
// plug-in changed. With a server config file's path as argument it also synchronises with it.
using System;
using System.Linq;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using NordCastCrafting;
using UnityEngine;

// Awake runs on the clone here, but not in Unity; it also copies private and unserialised fields.
Plugin plugin = GameWorld.LoadPlugins();
Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");
ObjectDB database = GameWorld.LoadWorld();
PrintCraftingList(database);

Console.WriteLine("Cast and mould items:");
// Only prefabs whose names end in _cast or _mold are listed, and the name test is case-sensitive.
foreach (GameObject item in database.m_items.Where(item => item.name.EndsWith("_cast") || item.name.EndsWith("_mold")))
{
    ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
    // FirstOrDefault gives null for an empty icon array, which the next line prints as none.
    Sprite icon = data.m_shared.m_icons.FirstOrDefault();
    // A missing drop prefab prints as an empty name because of the ?. operator.
    Console.WriteLine($"  {item.name}: \"{data.m_shared.m_name}\", drops {data.m_dropPrefab?.name}, icon {(icon == null ? "none" : $"{icon.name} {icon.rect.width}x{icon.rect.height}")}");
}

var container = GameWorld.Prefab("TreasureChest").GetComponent<Container>();
// AddDefaultItems has an empty body in the game stub, so the table printed next is the prefab's
// m_defaultItems as it stands after the call, with anything a patch on that call changed.
container.AddDefaultItems();
PrintDrops("Container default items", container.m_defaultItems);
var destructible = GameWorld.Prefab("Ruins").GetComponent<DropOnDestroyed>();
destructible.OnDestroyed();
PrintDrops("Destroyed-object drops", destructible.m_dropWhenDestroyed);

var foundry = GameWorld.Prefab("piece_FrostFoundry").GetComponent<CookingStation>();
Console.WriteLine("Frost Foundry conversions: " + string.Join(", ", foundry.m_conversion.Select(conversion => $"{conversion.m_from?.name} -> {conversion.m_to?.name} ({conversion.m_cookTime} s)")));
foundry.SetSlotVisual(0, "SwordGoldDual");
// Step runs waiting coroutines and carries out pending Destroy calls, so slot 0 is read only after
// this frame's removals.
Frame.Step();
Transform shown = foundry.m_slots[0].GetChild(0);
// Passing true also counts renderers on inactive descendants; the bare object SetSlotVisual makes
// has none, so zero renderers means no copy of ground_model took its place.
Renderer[] renderers = shown.gameObject.GetComponentsInChildren<Renderer>(true);
Console.WriteLine($"Frost Foundry slot 0 holds {foundry.m_slots[0].childCount} model, {shown.name}: " + (renderers.Length == 0 ? "the plain model" : $"a copy of its ground_model, shadows {renderers[0].shadowCastingMode}"));

if (args.Length > 0)
{
    Console.WriteLine($"Synchronising with the server config {args[0]}");
    // Only config entries bound as synced take the server file's values; all other entries keep
    // the player's.
    SynchronizationManager.ApplyServerConfig(Plugin.PluginGuid, args[0]);
    GameWorld.StepFrames();

    // Printed a second time so that the two lists show what the server's values changed.
    PrintCraftingList(database);
}

// Destroy waits for the next Frame.Step, which also calls OnDestroy on the plug-in's components;
// HasAnyPatches then reports whether patches under the plug-in's id outlived it.
UnityEngine.Object.Destroy(plugin.gameObject);
Frame.Step();
Console.WriteLine($"Plug-in unloaded; its patches remain: {Harmony.HasAnyPatches(Plugin.PluginGuid)}");

static void PrintCraftingList(ObjectDB database)
{
    Console.WriteLine("Crafting list:");
    // OrderBy is stable, so recipes with equal sort weights keep their order in m_recipes.
    foreach (Recipe recipe in database.m_recipes.OrderBy(recipe => recipe.m_listSortWeight))
    {
        string resources = string.Join(", ", recipe.m_resources.Select(resource => $"{resource.m_resItem.name} x{resource.m_amount}"));
        // The sort weight is right-aligned in four columns and the item and station names are
        // left-aligned in 28 and 20, so the columns line up.
        Console.WriteLine($"  {recipe.m_listSortWeight,4} {recipe.m_item.name,-28} {recipe.m_craftingStation.name,-20} level {recipe.m_minStationLevel} {(recipe.m_noCraftOnlyUpgrade ? "upgrade only" : "craftable"),-12} {resources}");
    }
}

static void PrintDrops(string title, DropTable table)
{
    // Each drop shows its stack range, from min to max, and its weight.
    Console.WriteLine($"{title}: " + string.Join(", ", table.m_drops.Select(drop => $"{drop.m_item.name} {drop.m_stackMin}-{drop.m_stackMax} weight {drop.m_weight}")));
}
