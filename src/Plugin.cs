/*
 * BepInEx entry point that requires Jötunn. Awake stores the logger, binds the config and hooks
 * DualSwordMold.Register to Jötunn's vanilla-prefab event. It also reapplies recipe stations
 * whenever configuration is synchronized, and applies all Harmony patches in the assembly.
 * OnDestroy detaches both handlers and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace NordCastCrafting
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cyvenex.nordcastcrafting";
        public const string PluginName = "Nord Cast Crafting";
        public const string PluginVersion = "1.0.0";
        private Harmony _harmony;
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Set first because the rest of the plugin, including the patched methods, logs
            // through Plugin.Log.
            Log = Logger;
            StationConfig.Bind(Config);
            // Register clones vanilla prefabs, so it waits for Jötunn to report that they are
            // available.
            PrefabManager.OnVanillaPrefabsAvailable += DualSwordMold.Register;
            SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            RecipeStationSwap.ApplyConfiguredStations();
        }

        private void OnDestroy()
        {
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
            PrefabManager.OnVanillaPrefabsAvailable -= DualSwordMold.Register;
            _harmony?.UnpatchSelf();
        }
    }
}
