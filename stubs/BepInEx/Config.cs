// Stand-in for BepInEx.Configuration: settings bound to a file in BepInEx's format, read back and saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Any section and key are taken here; BepInEx throws ArgumentException for ones containing
        /// characters such as '=', '[', ']', quotes, backslash, tab or newline. Here a key holding
        /// '=' would be cut at that sign on Reload.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) { return o != null && o.Section == Section && o.Key == Key; }
        public override bool Equals(object o) { return Equals(o as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T)); }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// No check here; BepInEx throws for a null or empty list. Here an empty list makes Clamp
        /// fail on AcceptableValues[0].
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(a => a.Equals(v)); }
        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => v.ToString())); }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception ex) { Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + value); }
        }
        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            file.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
            Value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { return entries.Keys; } }
        public ConfigEntryBase this[ConfigDefinition key] { get { return entries[key]; } }
        public ConfigEntryBase this[string section, string key] { get { return entries[new ConfigDefinition(section, key)]; } }
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }
        public int Count { get { return entries.Count; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string stored))
            {
                entry.SetSerializedValue(stored);
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;
                ConfigDefinition definition = new ConfigDefinition(section, parts[0].Trim());
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(parts[1].Trim());
                else orphans[definition] = parts[1].Trim();
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
            {
                if (owner != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    writer.WriteLine("## Plugin GUID: " + owner.GUID);
                    writer.WriteLine();
                }
                var all = entries.Select(e => new { Def = e.Key, Entry = e.Value, Value = (string)null })
                    .Concat(orphans.Select(o => new { Def = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                foreach (var group in all.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    foreach (var item in group)
                    {
                        writer.WriteLine();
                        item.Entry?.WriteDescription(writer);
                        writer.WriteLine(item.Def.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Value));
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // KeyCode.None is filtered out, so a None main key with modifiers makes the first
            // modifier the main key here, whereas BepInEx gives an unset shortcut.
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None).ToArray();
        }
        public KeyCode MainKey { get { return keys != null && keys.Length > 0 ? keys[0] : KeyCode.None; } }
        public IEnumerable<KeyCode> Modifiers { get { return (keys ?? new KeyCode[0]).Skip(1); } }
        /// <summary>
        /// Only checks that the listed modifiers are held; BepInEx's IsDown also gives false while
        /// another modifier key, not part of the shortcut, is held.
        /// </summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }
        public string Serialize() { return MainKey == KeyCode.None ? "" : string.Join(" + ", keys.Select(k => k.ToString())); }
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parsed = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray();
                return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys.Reverse()); }
        public override bool Equals(object o) { return o is KeyboardShortcut k && Serialize() == k.Serialize(); }
        public override int GetHashCode() { return Serialize().GetHashCode(); }
    }

    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // BepInEx also converts the other integer types, decimal, Vector2, Vector4 and
            // Quaternion; in this stub Bind throws for those.
            return type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float)
                || type == typeof(double) || type == typeof(KeyboardShortcut) || type == typeof(Color) || type == typeof(Vector3);
        }

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type == typeof(Color)) return ColorUtility.ToHtmlStringRGBA((Color)value);
            if (type == typeof(Vector3)) { Vector3 v = (Vector3)value; return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z); }
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Color))
            {
                if (!ColorUtility.TryParseHtmlString("#" + value.Trim('"', ' '), out Color c)) throw new FormatException("no colour: " + value);
                return c;
            }
            if (type.IsEnum) return Enum.Parse(type, value, true);
            // Vector3 passes CanConvert and is written as JSON, but reading it back ends here,
            // where Convert.ChangeType throws for Vector3. SetSerializedValue then logs a warning
            // and keeps the value, whereas BepInEx reads it with JsonUtility.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"); }
        private static string Unescape(string s) { return s.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t").Replace("\\\\", "\\"); }
    }
}
