// Stand-in for BepInEx: the plug-in base, its config file, its log and the list of loaded
// plug-ins, plus the UnpatchSelf extension that BepInEx's own Harmony build carries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // The path is resolved against the working directory here, whereas BepInEx puts the
            // file under its config folder in the game's directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console in this stub, whereas BepInEx passes log events to its
        /// registered listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override bool IsValid(object value) => value is T typed && AcceptableValues.Contains(typed);

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        /// <summary>Takes a value written in a config file; one that does not parse or is not acceptable is ignored.</summary>
        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>A value outside the acceptable values is not taken.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // A value outside the list is dropped and the old one kept here; BepInEx instead
                // clamps it, which for an AcceptableValueList gives the list's first value, and
                // raises SettingChanged.
                if (Description.AcceptableValues?.IsValid(value) ?? true)
                {
                    _value = value;
                }
            }
        }

        public override object BoxedValue => Value;

        public override void SetSerializedValue(string text)
        {
            try
            {
                // A value that fails to parse is dropped silently here, whereas BepInEx logs a
                // warning.
                Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException)
            {
            }
        }
    }

    /// <summary>A plain INI file: [Section] headers, "Key = Value" lines, "#" comments.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _fileValues = new Dictionary<(string, string), string>();
        internal readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (TryGetFileValue(section, key, out string text))
            {
                entry.SetSerializedValue(text);
            }

            // A second Bind of the same section and key adds a second entry here, whereas BepInEx
            // returns the existing one. Nor is the file saved here, which BepInEx does on Bind
            // when SaveOnConfigSet is on.
            Entries.Add(entry);
            return entry;
        }

        internal bool TryGetFileValue(string section, string key, out string text) => _fileValues.TryGetValue((section, key), out text);

        /// <summary>Writes every bound entry by section, with its description, acceptable values and value.</summary>
        public void Save()
        {
            var writer = new StringWriter();
            foreach (var section in Entries.GroupBy(entry => entry.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description.Description}");
                    writer.WriteLine($"# Setting type: {entry.BoxedValue.GetType().Name}");
                    writer.WriteLine($"# Default value: {entry.DefaultValue}");
                    if (entry.Description.AcceptableValues != null)
                    {
                        writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }

                    writer.WriteLine($"{entry.Key} = {entry.BoxedValue}");
                }

                writer.WriteLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }
    }
}

namespace HarmonyLib
{
    public static class BepInExHarmonyExtensions
    {
        /// <summary>Undoes every patch made under this instance's id, as BepInEx's Harmony build does.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
