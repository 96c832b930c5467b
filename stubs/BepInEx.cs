// Stand-in for BepInEx 5 (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in attribute and
// base class, the loader's paths, the config file in BepInEx's text format and the console log source. Written from
// the plug-in's calls and BepInEx's documented behaviour; Paths.SetGameFolder and Chainloader.Load do the mod
// loader's part for the host example and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public string Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        internal static BepInPlugin Of(Type t)
        {
            object[] a = t.GetCustomAttributes(typeof(BepInPlugin), false);
            if (a.Length == 0) throw new InvalidOperationException(t.FullName + " has no [BepInPlugin]");
            return (BepInPlugin)a[0];
        }
    }

    /// <summary>
    /// As in BepInEx, the constructor reads the plug-in's metadata and creates its log source and
    /// config file, so both are there when Unity runs Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = BepInPlugin.Of(GetType());
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>Host-only: the loader derives its folders from the game folder.</summary>
        public static void SetGameFolder(string gameFolder)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public static class Chainloader
    {
        /// <summary>
        /// Host-only: the loader's part. The plug-in lives on a GameObject named after its GUID;
        /// AddComponent constructs it (Logger and Config) and runs Awake, then OnEnable.
        /// </summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            BepInPlugin info = BepInPlugin.Of(typeof(T));
            GameObject go = new GameObject(info.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line printed by any source, for tests.</summary>
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        void Write(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; private set; }
        public string Key { get; private set; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; private set; }
        public ConfigDefinition Definition { get; private set; }
        public string Description { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() { return TomlText.ToText(BoxedValue, SettingType); }

        /// <summary>A value the file holds but that does not parse keeps the current value, as in BepInEx.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlText.FromText(value, SettingType); }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition
                    + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        internal void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description)) w.WriteLine("## " + Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlText.ToText(DefaultValue, SettingType));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description)
            : base(file, def, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>Setting saves the file when the file's SaveOnConfigSet is on (BepInEx's default).</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// BepInEx's .cfg text: "[Section]" headings, "## description" and "# ..." comment lines, "Key = value".
    /// Values read from the file stay as orphaned entries until a Bind claims them; Save writes the
    /// bound entries and the unclaimed ones as they were.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Insertion order of every definition, bound or orphaned, so Save keeps a stable order.
        readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; private set; }
        public bool SaveOnConfigSet { get; set; }
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; private set; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            SaveOnConfigSet = true;
            OrphanedEntries = new Dictionary<ConfigDefinition, string>();
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase bound;
                if (_entries.TryGetValue(def, out bound)) bound.SetSerializedValue(value);
                else
                {
                    if (!OrphanedEntries.ContainsKey(def) && !_order.Contains(def)) _order.Add(def);
                    OrphanedEntries[def] = value;
                }
            }
        }

        /// <summary>
        /// Returns the existing entry when the key is already bound. A new entry takes the saved
        /// value if the file had one, else the default; the file is then saved (SaveOnConfigSet).
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (_entries.TryGetValue(def, out existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (!_order.Contains(def)) _order.Add(def);
            string saved;
            if (OrphanedEntries.TryGetValue(def, out saved))
            {
                OrphanedEntries.Remove(def);
                // Parsed without saving: the file already holds this value.
                bool keep = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(saved); }
                finally { SaveOnConfigSet = keep; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Drops a bound or orphaned entry; true if there was one. The file changes at the next Save.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool had = _entries.Remove(key) | OrphanedEntries.Remove(key);
            if (had) _order.Remove(key);
            return had;
        }

        /// <summary>Sections in name order (as BepInEx writes them), entries in the order they were first seen.</summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sections = new List<string>();
            foreach (ConfigDefinition d in _order) if (!sections.Contains(d.Section)) sections.Add(d.Section);
            sections.Sort(StringComparer.Ordinal);
            var sb = new StringWriter(CultureInfo.InvariantCulture);
            sb.NewLine = "\n";
            if (_owner != null)
            {
                sb.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.WriteLine("## Plugin GUID: " + _owner.GUID);
                sb.WriteLine();
            }
            foreach (string s in sections)
            {
                sb.WriteLine("[" + s + "]");
                foreach (ConfigDefinition d in _order)
                {
                    if (d.Section != s) continue;
                    sb.WriteLine();
                    ConfigEntryBase e;
                    string value;
                    if (_entries.TryGetValue(d, out e)) { e.WriteDescription(sb); value = e.GetSerializedValue(); }
                    else value = OrphanedEntries[d];
                    sb.WriteLine(d.Key + " = " + value);
                }
                sb.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>Value text as BepInEx writes it: lowercase bools, culture-invariant floats, escaped strings.</summary>
    static class TomlText
    {
        public static string ToText(object v, Type t)
        {
            if (t == typeof(bool)) return ((bool)v) ? "true" : "false";
            if (t == typeof(float)) return ((float)v).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(string)) return Escape((string)v ?? "");
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static object FromText(string s, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(float)) return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(string)) return Unescape(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        // Line breaks must not reach the file raw, or the value would end at the first one.
        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                if (n == 'n') sb.Append('\n');
                else if (n == 'r') sb.Append('\r');
                else if (n == 't') sb.Append('\t');
                else if (n == '\\') sb.Append('\\');
                else sb.Append('\\').Append(n);
            }
            return sb.ToString();
        }
    }
}
