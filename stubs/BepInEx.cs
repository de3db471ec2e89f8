/*
 * Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
 * plug-in base class with its config file and logger, the plug-in attribute, the root path that
 * the host sets, a log source that writes <root>/LogOutput.log and the console, and a working
 * config file that binds, reads, clamps and saves the settings as sections of described keys.
 */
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public static class Paths
    {
        /// <summary>Set by the host before it adds a plug-in.</summary>
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>Gives the plug-in its config file, named after its id, and its logger.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            string line = $"[Info   :{SourceName}] {data}";
            // The stub writes every line itself, to the console and to LogOutput.log, while in
            // BepInEx a log source only raises an event and the registered listeners do the
            // writing.
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Values already in the file are kept until their key is bound; Save writes every bound entry
    /// under its section, with its description, type, default and accepted values.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path)) Read();
            else if (saveOnInit) Save();
        }

        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry here, which starts at its
            // default and is saved as a second copy of the key; BepInEx gives back the entry
            // already bound for that key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// Values read from the file whose keys are never bound are dropped by the next Save in
        /// this stub; BepInEx keeps them as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var e in group)
                {
                    foreach (string l in e.Description.Description.Split('\n')) sb.AppendLine("## " + l);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + Toml.Write(e.DefaultBoxed));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {Toml.Write(e.Boxed)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        internal abstract object Boxed { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            _default = defaultValue;
            _value = Clamp(defaultValue);
        }

        /// <summary>A new value is clamped to the accepted ones; a real change is announced and saved.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                _file.OnSettingChanged(this);
            }
        }

        public override Type SettingType => typeof(T);
        internal override object Boxed => _value;
        internal override object DefaultBoxed => _default;

        private T Clamp(T value) => Description.AcceptableValues is { } a ? (T)a.Clamp(value) : value;

        /// <summary>A value that can't be read keeps the default.</summary>
        internal override void SetSerializedValue(string text)
        {
            try
            {
                // A value that fails to parse is dropped silently here, and exceptions other than
                // these three escape; BepInEx catches any exception and logs a warning.
                _value = Clamp((T)Toml.Read(text, typeof(T)));
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
            }
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, unlike BepInEx, which throws when minValue is not lower than
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {Toml.Write(MinValue)} to {Toml.Write(MaxValue)}";
    }

    /// <summary>A value outside the list becomes the list's first value.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        /// <summary>
        /// An empty list is accepted here and only fails at the first Clamp, by reading past its
        /// end; BepInEx throws at construction.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

        public override object Clamp(object value) => value is T v && _values.Contains(v) ? v : _values[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", _values.Select(v => Toml.Write(v)));
    }

    /// <summary>A main key pressed this frame while every modifier is held.</summary>
    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string str)
        {
            // A name that is not a KeyCode throws here; BepInEx logs an error and gives an empty
            // shortcut instead.
            var keys = str.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }

    /// <summary>How each setting type is written to and read from the file.</summary>
    internal static class Toml
    {
        public static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            Color c => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
            {
                uint v = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber);
                return new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static int Byte(float f) => (int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
    }
}
