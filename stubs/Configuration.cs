// Stand-in for BepInEx.Configuration: a real config file, read when an entry is bound, held to range and saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// BepInEx's definition throws on a null section or key, or on characters it can't write to the
/// file. This record accepts any text.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key);

public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

/// <summary>
/// Nothing here checks the bounds. BepInEx throws when minValue is not below maxValue.
/// </summary>
public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }

    public override string ToDescriptionString() =>
        string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
}

public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    // Values are written as invariant text, so a file reads the same on every machine.
    internal static string Serialize(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

    public string GetSerializedValue() => Serialize(BoxedValue);

    // Text that doesn't parse leaves the value as it was.
    public void SetSerializedValue(string value)
    {
        object parsed;
        // BepInEx logs a warning for text it can't parse. This stub drops it silently, and it
        // converts with Convert.ChangeType instead of BepInEx's type converters.
        try { parsed = SettingType == typeof(string) ? value : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { return; }
        BoxedValue = parsed;
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) => value = Held(defaultValue);

    T Held(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

    public T Value
    {
        get => value;
        set
        {
            var v = Held(value);
            if (EqualityComparer<T>.Default.Equals(this.value, v)) return;
            this.value = v;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Values in the file that no entry has been bound to (yet).
    readonly Dictionary<ConfigDefinition, string> unbound = new();

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigFile(string path, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(path);
        if (File.Exists(ConfigFilePath)) Read();
        if (saveOnInit) Save();
    }

    void Read()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) unbound[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// BepInEx throws for a setting type its converters don't support. This stub binds any type.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var def = new ConfigDefinition(section, key);
        if (entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
        var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
        entries[def] = entry;
        if (unbound.Remove(def, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }

    public void Save()
    {
        var sb = new StringBuilder();
        var all = entries.Keys.Concat(unbound.Keys);
        foreach (var section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
        {
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var kv in entries.Where(kv => kv.Key.Section == section))
            {
                var e = kv.Value;
                if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description).Append('\n');
                sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                sb.Append(kv.Key.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            }
            foreach (var kv in unbound.Where(kv => kv.Key.Section == section))
                sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
