// Stand-in for the BepInEx 5 mod loader: the plugin base class and attributes, the loaded
// plugin list, folder paths, a config file written as "key = value" lines under
// Paths.ConfigPath, and a log source that writes to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name; public Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are ignored here. BepInEx keeps them as DependencyGUID and Flags, and
        /// its chainloader uses them to order plugins and to require hard dependencies.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        public static string GameRootPath = Directory.GetCurrentDirectory();
        /// <summary>
        /// Here ConfigPath is a plain writable field that defaults under the current directory. In
        /// BepInEx the loader sets it from the game folder, and it has no public setter.
        /// </summary>
        public static string ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        public static string PatcherPluginPath => Path.Combine(GameRootPath, "BepInEx", "patchers");
        public static string BepInExAssemblyDirectory => Path.Combine(GameRootPath, "BepInEx", "core");
        public static string ManagedPath => Path.Combine(GameRootPath, "STRAFTAT_Data", "Managed");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            // With no BepInPlugin attribute, this falls back to the type name, whereas BepInEx
            // throws. The PluginInfo built here is also not added to Chainloader.PluginInfos,
            // where BepInEx lists each loaded plugin.
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        void Write(string level, object o) => Console.WriteLine($"[{level,-7}:{SourceName}] {o}");
        public void LogInfo(object o) => Write("Info", o);
        public void LogMessage(object o) => Write("Message", o);
        public void LogWarning(object o) => Write("Warning", o);
        public void LogError(object o) => Write("Error", o);
        public void LogDebug(object o) => Write("Debug", o);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section, Key;
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object v);
    }
    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues;
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object v) => AcceptableValues.Contains((T)v) ? v : AcceptableValues[0];
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object v) => MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
    }

    public class ConfigDescription
    {
        public string Description; public AcceptableValueBase AcceptableValues;
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string d, AcceptableValueBase a = null, params object[] tags) { Description = d; AcceptableValues = a; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile; public ConfigDefinition Definition; public ConfigDescription Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
        internal void Load(T v) => _value = v;
    }

    // Entries are kept in the order bound; the file is read once, when it is opened, and written
    // whenever a value changes. Values of entries not bound yet are kept and written back until
    // they are bound.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> entries = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
        readonly Dictionary<ConfigDefinition, string> orphans;
        public string ConfigFilePath { get; }
        public ConfigFile(string path) { ConfigFilePath = path; orphans = Saved(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T fallback, string description) => Bind(section, key, fallback, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T fallback, ConfigDescription description = null)
        {
            var def = new ConfigDefinition(section, key);
            var had = entries.FirstOrDefault(e => e.Key.Equals(def)).Value;
            if (had != null) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T> { ConfigFile = this, Definition = def, Description = description, DefaultValue = fallback };
            entry.Load(fallback);
            if (orphans.Remove(def, out var text))
                try { var v = Parse(text, typeof(T)); entry.Load((T)(description?.AcceptableValues?.Clamp(v) ?? v)); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException) { }
            entries.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(def, entry));
            Save();
            return entry;
        }

        Dictionary<ConfigDefinition, string> Saved()
        {
            var d = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return d;
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath))
            {
                var l = line.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains(" = ")) { int i = l.IndexOf(" = "); d[new ConfigDefinition(section, l.Substring(0, i))] = l.Substring(i + 3); }
            }
            return d;
        }

        static string Show(object v) => v is UnityEngine.Vector2 p
            ? FormattableString.Invariant($"{{\"x\":{p.x},\"y\":{p.y}}}") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(UnityEngine.Vector2))
            {
                var o = Newtonsoft.Json.Linq.JObject.Parse(s);
                return new UnityEngine.Vector2((float)o["x"], (float)o["y"]);
            }
            return Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Select(e => (e.Key, e.Value.Description, Text: Show(e.Value.BoxedValue)))
                .Concat(orphans.Select(o => (o.Key, Description: (ConfigDescription)null, Text: o.Value)));
            foreach (var g in all.GroupBy(e => e.Key.Section))
            {
                sb.Append('[').Append(g.Key).AppendLine("]");
                foreach (var e in g)
                {
                    // Only the description line is written. BepInEx also writes "#" lines for the
                    // setting type, the default value and the acceptable values.
                    if (e.Description != null) sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append(e.Key.Key).Append(" = ").AppendLine(e.Text);
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
