// Stand-in for the BepInEx loader: plugin base, attribute, paths, config files and log sources, and the
// one member of the loader's Harmony build that the NuGet Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = ".";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        internal static void SetGameRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>The loader: makes one object per plugin class of an assembly, which wakes it.</summary>
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Load(string gameFolder, Assembly assembly)
        {
            Paths.SetGameRoot(gameFolder);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            var manager = new GameObject("BepInEx_Manager");
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Game.Print(line);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check is made here, unlike BepInEx, which throws when either bound is null or the
        /// minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile m_file;
        T m_value;

        internal ConfigEntry(ConfigFile file) { m_file = file; }

        public T Value
        {
            get => m_value;
            // Each set writes the file at once and raises no SettingChanged event, unlike BepInEx,
            // which raises that event and saves only while SaveOnConfigSet is on.
            set
            {
                m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                m_file.Save();
            }
        }

        internal void Load(string text)
        {
            try { m_value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { m_value = (T)Default; }
            if (Description.AcceptableValues != null) m_value = (T)Description.AcceptableValues.Clamp(m_value);
        }

        internal override string Text => Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    /// <summary>A .cfg file: "[Section]" headers and "Key = value" lines, read at the start and written on each change.</summary>
    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key again adds a second entry, which Save then writes
        /// twice, unlike BepInEx, which hands back the entry already bound and throws if its type
        /// differs.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Default = defaultValue, Description = description ?? new ConfigDescription("") };
            entry.Load(m_read.TryGetValue((section, key), out string text) ? text : Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.Default.GetType().Name);
                    lines.Add("# Default value: " + Convert.ToString(e.Default, CultureInfo.InvariantCulture));
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.Describe());
                    lines.Add(e.Key + " = " + e.Text);
                    lines.Add("");
                }
            }
            File.WriteAllLines(m_path, lines);
        }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
