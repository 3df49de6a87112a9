// Stand-in for the Jotunn modding library: prefabs, custom items and cooking conversions,
// server config synchronisation and the BindConfig extension. Items and conversions reach each
// world's ObjectDB through a Harmony patch on ObjectDB.Awake, as in Jotunn.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>A synced entry is admin-only: the server's value replaces the player's.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description, bool synced = false, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            // The order argument is ignored here, whereas Jotunn's BindConfig passes it, with the
            // admin-only flag, as configuration-manager attributes in the tags.
            object[] tags = synced ? new[] { Managers.SynchronizationManager.AdminOnly } : new object[0];
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, tags));
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class CookingConversionConfig
    {
        public string Station { get; set; }
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public float CookTime { get; set; } = 10f;

        public CookingStation.ItemConversion GetItemConversion() => new CookingStation.ItemConversion { m_cookTime = CookTime };
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop.ItemData.SharedData shared = itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Only the name and description of itemConfig are applied and fixReference is ignored
            // here; Jotunn also applies the rest of the config and fixes mock references when
            // asked.
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
        }

        public GameObject ItemPrefab { get; }
    }

    public class CustomItemConversion
    {
        public CustomItemConversion(CookingConversionConfig config)
        {
            Config = config;
            ItemConversion = config.GetItemConversion();
        }

        public CookingConversionConfig Config { get; }
        public CookingStation.ItemConversion ItemConversion { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The stand-in's own call: the host raises it once the game's prefabs exist.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A prefab cloned through the manager, else the game's prefab of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            return _clones.TryGetValue(name, out GameObject clone) && clone != null
                ? clone
                : GameObject.Roots.FirstOrDefault(prefab => prefab.name == name);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            // The clone stays an active scene root here, whereas Jotunn instantiates it under its
            // inactive prefab container.
            GameObject clone = UnityEngine.Object.Instantiate(baseObject);
            clone.name = name;
            _clones[name] = clone;
            return clone;
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        private ItemManager()
        {
            new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), postfix: new HarmonyMethod(typeof(ItemManager), nameof(RegisterInObjectDB)));
        }

        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            if (_items.Any(item => item.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                return false;
            }

            _items.Add(customItem);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            if (_conversions.Contains(conversion))
            {
                return false;
            }

            _conversions.Add(conversion);
            return true;
        }

        public void RemoveItemConversion(CustomItemConversion conversion)
        {
            _conversions.Remove(conversion);
            GetStation(conversion)?.m_conversion.Remove(conversion.ItemConversion);
        }

        private static CookingStation GetStation(CustomItemConversion conversion)
        {
            return PrefabManager.Instance.GetPrefab(conversion.Config.Station)?.GetComponent<CookingStation>();
        }

        private static void RegisterInObjectDB(ObjectDB __instance)
        {
            foreach (CustomItem item in Instance._items.Where(item => !__instance.m_items.Contains(item.ItemPrefab)))
            {
                __instance.m_items.Add(item.ItemPrefab);
            }

            foreach (CustomItemConversion conversion in Instance._conversions)
            {
                CookingStation station = GetStation(conversion);
                conversion.ItemConversion.m_from = __instance.GetItemPrefab(conversion.Config.FromItem)?.GetComponent<ItemDrop>();
                conversion.ItemConversion.m_to = __instance.GetItemPrefab(conversion.Config.ToItem)?.GetComponent<ItemDrop>();
                if (station != null && !station.m_conversion.Contains(conversion.ItemConversion))
                {
                    station.m_conversion.Add(conversion.ItemConversion);
                }
            }
        }
    }

    public class SynchronizationManager
    {
        internal static readonly object AdminOnly = new object();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// The stand-in's own call for a server's config file: its values replace the player's for
        /// the plug-in's synced entries only, then OnConfigurationSynchronized is raised.
        /// </summary>
        public static void ApplyServerConfig(string pluginGuid, string serverConfigPath)
        {
            var serverConfig = new ConfigFile(serverConfigPath);
            foreach (ConfigEntryBase entry in Chainloader.PluginInfos[pluginGuid].Instance.Config.Entries.Where(entry => entry.Description.Tags.Contains(AdminOnly)))
            {
                if (serverConfig.TryGetFileValue(entry.Section, entry.Key, out string text))
                {
                    entry.SetSerializedValue(text);
                }
            }

            // The event args carry nothing here, whereas Jotunn's report whether this is the
            // initial synchronisation.
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }
}
