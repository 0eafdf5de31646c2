// Stand-in for BepInEx.Configuration: plain working behaviour written from the mod's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // A null description becomes empty here, whereas BepInEx throws ArgumentNullException.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }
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
        MinValue = minValue;
        MaxValue = maxValue;
    }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() => $"# Acceptable value range: From {TomlConvert.ToText(MinValue)} to {TomlConvert.ToText(MaxValue)}";
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public T[] AcceptableValues { get; }
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
        AcceptableValues = acceptableValues;
    }
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlConvert.ToText(x)));
}

internal static class TomlConvert
{
    public static string ToText(object v) => v switch
    {
        null => "",
        bool b => b ? "true" : "false",
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString()
    };
    public static object FromText(string s, Type t)
    {
        if (t == typeof(string)) return s.Replace("\\t", "\t").Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
        if (t.IsEnum) return Enum.Parse(t, s, true);
        return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        // There is no check that the acceptable values' type matches the setting type, which
        // BepInEx rejects with ArgumentException.
        Description = description ?? new ConfigDescription("");
        DefaultValue = ClampValue(defaultValue);
    }

    public string GetSerializedValue() => TomlConvert.ToText(BoxedValue);
    public void SetSerializedValue(string value)
    {
        // An unparsable value is reported on the console, not through the BepInEx logger, and the
        // current value is kept.
        try { BoxedValue = TomlConvert.FromText(value, SettingType); }
        catch (Exception e) { System.Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
    protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    protected void OnSettingChanged() => ConfigFile.OnSettingChanged();

    internal void WriteDescription(StringBuilder sb)
    {
        if (Description.Description.Length > 0) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        sb.AppendLine("# Setting type: " + SettingType.Name);
        sb.AppendLine("# Default value: " + TomlConvert.ToText(DefaultValue));
        if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;
    public event EventHandler SettingChanged;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description) { _value = (T)DefaultValue; }
    public T Value
    {
        get => _value;
        set
        {
            value = (T)ClampValue(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged();
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    static readonly HashSet<ConfigFile> s_dirty = new HashSet<ConfigFile>();
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
    readonly BepInPlugin _owner;
    bool _loading;
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public ICollection<ConfigDefinition> Keys => _entries.Keys;
    public int Count => _entries.Count;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) {}
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
    public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
    public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
    {
        entry = _entries.TryGetValue(configDefinition, out var e) ? e as ConfigEntry<T> : null;
        return entry != null;
    }
    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        // Rebinding returns the existing entry. Unlike BepInEx, this stub does not first reject
        // types it cannot convert, so an unsupported type fails only in Convert.ChangeType when a
        // value is read.
        if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        _entries[configDefinition] = entry;
        if (_orphans.Remove(configDefinition, out string text)) Load(() => entry.SetSerializedValue(text));
        // BepInEx saves on each bind. Here, when the file already exists, the file is only marked
        // dirty and is written when SaveDirty runs. A new file is written at once.
        if (SaveOnConfigSet) { if (File.Exists(ConfigFilePath)) s_dirty.Add(this); else Save(); }
        return entry;
    }

    public void Reload() => Load(() =>
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
            string value = line.Substring(eq + 1).Trim();
            if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
            else _orphans[def] = value;
        }
    });

    void Load(Action read)
    {
        _loading = true;
        try { read(); }
        finally { _loading = false; }
    }

    public void Save()
    {
        s_dirty.Remove(this);
        var sb = new StringBuilder();
        if (_owner != null)
        {
            sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
            sb.AppendLine();
        }
        var all = _entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
            .Concat(_orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
        foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.AppendLine($"[{section.Key}]");
            foreach (var x in section)
            {
                sb.AppendLine();
                x.entry?.WriteDescription(sb);
                sb.AppendLine($"{x.def.Key} = {x.text}");
            }
            sb.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
    }

    internal void OnSettingChanged() { if (SaveOnConfigSet && !_loading) Save(); }
    internal static void SaveDirty() { foreach (var f in s_dirty.ToArray()) f.Save(); }
}
}
