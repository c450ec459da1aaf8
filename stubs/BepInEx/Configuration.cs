// Stand-in for the loader's configuration (BepInEx.Configuration): a real .cfg file of
// [sections] and "key = value" lines with "##" descriptions; entries not bound yet are kept as
// orphaned entries and written back on save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only the key is checked here, and a null section becomes empty. BepInEx also
            // validates the section and throws on a null name or on a name with leading or
            // trailing whitespace.
            if (string.IsNullOrEmpty(key) || key.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0) throw new ArgumentException("Invalid config key: " + key);
            Section = section ?? string.Empty;
            Key = key;
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass here, since only a maxValue below minValue throws. BepInEx
            // requires minValue to be strictly lower than maxValue and throws when the two are
            // equal.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case null: return string.Empty;
                case string s: return Escape(s);
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(CultureInfo.InvariantCulture);
                case Enum e: return e.ToString();
                case KeyboardShortcut k: return k.ToString();
                // A Color is written here as four comma-separated invariant floats and read back
                // from that list. BepInEx stores a Color as an RRGGBBAA hex string instead.
                case UnityEngine.Color c: return string.Format(CultureInfo.InvariantCulture, "{0:R}, {1:R}, {2:R}, {3:R}", c.r, c.g, c.b, c.a);
                case UnityEngine.Vector3 v: return string.Format(CultureInfo.InvariantCulture, "{0:R}, {1:R}, {2:R}", v.x, v.y, v.z);
                case UnityEngine.Vector2 v2: return string.Format(CultureInfo.InvariantCulture, "{0:R}, {1:R}", v2.x, v2.y);
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value = value?.Trim() ?? string.Empty;
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return value == "Not set" ? KeyboardShortcut.Empty : KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum)
            {
                if (valueType.IsDefined(typeof(FlagsAttribute), false)) return Enum.Parse(valueType, value, true);
                return Enum.Parse(valueType, value, true);
            }
            if (valueType == typeof(UnityEngine.Color))
            {
                float[] p = Floats(value);
                return new UnityEngine.Color(p[0], p[1], p[2], p.Length > 3 ? p[3] : 1f);
            }
            if (valueType == typeof(UnityEngine.Vector3)) { float[] p = Floats(value); return new UnityEngine.Vector3(p[0], p[1], p[2]); }
            if (valueType == typeof(UnityEngine.Vector2)) { float[] p = Floats(value); return new UnityEngine.Vector2(p[0], p[1]); }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
        public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(KeyboardShortcut) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(UnityEngine.Color) || type == typeof(UnityEngine.Vector3) || type == typeof(UnityEngine.Vector2);

        private static float[] Floats(string s) => s.Trim('(', ')', ' ').Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    /// <summary>A key with optional modifiers, as set in the config ("F10", "F10 + LeftShift").</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(UnityEngine.KeyCode mainKey, params UnityEngine.KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<UnityEngine.KeyCode>(); }
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(UnityEngine.KeyCode.None);
        public UnityEngine.KeyCode MainKey { get; }
        public IEnumerable<UnityEngine.KeyCode> Modifiers { get; }
        /// <summary>
        /// Any other keys held at the same time are ignored here, so a shortcut with no modifiers
        /// also fires while Shift or Ctrl is down. BepInEx's shortcut also fails when modifier keys
        /// that are not part of it are held.
        /// </summary>
        public bool IsDown() => MainKey != UnityEngine.KeyCode.None && UnityEngine.Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<UnityEngine.KeyCode>()).All(UnityEngine.Input.GetKey);
        public bool IsPressed() => MainKey != UnityEngine.KeyCode.None && UnityEngine.Input.GetKey(MainKey) && (Modifiers ?? Array.Empty<UnityEngine.KeyCode>()).All(UnityEngine.Input.GetKey);
        public override string ToString() => MainKey == UnityEngine.KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<UnityEngine.KeyCode>()));
        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name makes Enum.Parse throw here, and SetSerializedValue then logs a
            // warning and keeps the old value. BepInEx's Deserialize catches the error itself,
            // logs it and returns Empty.
            var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        private object ClampValue(object value) => Description.AcceptableValues != null && value != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For a Flags enum with no acceptable-value list, only the names are written. BepInEx
            // also adds a line saying that several values can be set at once, separated by commas.
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_Value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_Value = (T)DefaultValue;
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => m_Value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                m_Value = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object m_Lock = new object();
        private readonly BepInPlugin m_Owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_Owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public bool GenerateSettingDescriptions { get; set; } = true;
        /// <summary>Values read from the file that nothing has bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (m_Lock)
            {
                if (m_Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound with another type.");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string raw))
                {
                    entry.SetSerializedValue(raw);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            entry = m_Entries.TryGetValue(definition, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            lock (m_Lock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                    if (m_Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (m_Lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (m_Owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {m_Owner.Name} v{m_Owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {m_Owner.GUID}");
                    writer.WriteLine();
                }
                var all = m_Entries.Select(e => (e.Key, Entry: e.Value, Value: (string)null))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{group.Key}]");
                    foreach (var item in group)
                    {
                        writer.WriteLine();
                        if (item.Entry != null && GenerateSettingDescriptions) item.Entry.WriteDescription(writer);
                        writer.WriteLine($"{item.Key.Key} = {(item.Entry != null ? item.Entry.GetSerializedValue() : item.Value)}");
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get => m_Entries[key]; set => throw new InvalidOperationException("Directly setting a config entry is not supported"); }
        public ConfigEntryBase this[string section, string key] => m_Entries[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys => m_Entries.Keys.ToList();
        public ICollection<ConfigEntryBase> Values => m_Entries.Values.ToList();
        public int Count => m_Entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => m_Entries.ContainsKey(key);
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => m_Entries.Contains(item);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => m_Entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) { lock (m_Lock) return m_Entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Remove(item.Key);
        public void Clear() { lock (m_Lock) m_Entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind to add entries");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_Entries).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_Entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
