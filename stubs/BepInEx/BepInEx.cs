// Stand-in for BepInEx, the plugin loader: paths under the game root, the plugin attribute and
// base class, a config file (<root>/BepInEx/config/<GUID>.cfg) that Bind reads and writes and a
// set Value saves, a log (<root>/BepInEx/LogOutput.log and stderr), and the loader that starts the
// plugins of an assembly the way BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = Version.Parse(version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }

    public static class Chainloader
    {
        /// <summary>Sets the game root and starts a fresh log, as the loader does at game start.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllText(ManualLogSource.LogFile, "");
        }

        /// <summary>Each [BepInPlugin] class of the assembly gets its own object, kept across scenes.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var log = new ManualLogSource("BepInEx");
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                // BepInEx adds every plugin as a component of one shared manager object. This stub
                // gives each plugin its own object, named by its GUID.
                var holder = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                loaded.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx numbers its levels as flags (Fatal 1, Error 2, Warning 4, Message 8, Info 16, Debug
    /// 32). This stub has only three levels, with Error 1, Warning 2 and Info 4, so a level cast to
    /// or from an int differs.
    /// </summary>
    public enum LogLevel { Error = 1, Warning, Info = 4 }

    public class ManualLogSource
    {
        internal static string LogFile => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.Error.WriteLine(line);
            try { File.AppendAllText(LogFile, line + Environment.NewLine); }
            catch (IOException) { }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract string Serialized { get; }
        public abstract string DefaultSerialized { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        {
            _file = file;
            Definition = definition;
            Description = description;
            DefaultValue = _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx also raises a SettingChanged event when the value changes. This setter
                // only saves.
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override string Serialized => TomlConverter.ToText(_value);
        public override string DefaultSerialized => TomlConverter.ToText(DefaultValue);
        internal override void Load(string text)
        {
            try { _value = (T)TomlConverter.FromText(text, typeof(T)); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice here makes a second, separate entry, and both
            // are written to the file. BepInEx instead returns the entry already bound for that
            // definition.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (_read.TryGetValue((section, key), out var text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner?.GUID}");
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    sb.AppendLine().AppendLine($"## {e.Description}");
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {e.DefaultSerialized}");
                    sb.AppendLine($"{e.Definition.Key} = {e.Serialized}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    internal static class TomlConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToText(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(Inv),
            Vector3 p => string.Format(Inv, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", p.x, p.y, p.z),
            IFormattable f => f.ToString(null, Inv),
            _ => v?.ToString() ?? "",
        };

        public static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(int)) return int.Parse(s, Inv);
            if (t == typeof(float)) return float.Parse(s, Inv);
            if (t == typeof(Vector3))
            {
                float Part(string name)
                {
                    int i = s.IndexOf("\"" + name + "\":", StringComparison.Ordinal);
                    if (i < 0) throw new FormatException(s);
                    i += name.Length + 3;
                    int end = s.IndexOfAny(new[] { ',', '}' }, i);
                    return float.Parse(s[i..end], Inv);
                }
                return new Vector3(Part("x"), Part("y"), Part("z"));
            }
            // Only string, bool, int, float and Vector3 are read back here. Any other type, such
            // as an enum, throws this, Load swallows it, and the entry keeps its default. BepInEx
            // also converts enums.
            throw new FormatException("Unsupported setting type " + t);
        }
    }
}
