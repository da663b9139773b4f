// Stand-in for BepInEx's config entries and what describes them: a setting's definition (section and key),
// its description with acceptable values and tags, and its value, kept within the acceptable values.
using System;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed record ConfigDefinition(string Section, string Key)
{
    public override string ToString() => $"{Section}.{Key}";
}

/// <summary>
/// A null description becomes empty text here, whereas BepInEx throws ArgumentNullException.
/// </summary>
public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
{
    public string Description { get; } = description ?? "";
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags ?? [];
}

public abstract class AcceptableValueBase(Type valueType)
{
    public Type ValueType { get; } = valueType;

    // The value the setting takes instead, or null when it refuses the value.
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

/// <summary>
/// There is no check that the minimum lies below the maximum; BepInEx throws ArgumentException when
/// it does not.
/// </summary>
public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase(typeof(T)) where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override bool IsValid(object value) => value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString() =>
        $"Range: {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
}

public class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase(typeof(T)) where T : IEquatable<T>
{
    public T[] AcceptableValues { get; } = acceptableValues;

    /// <summary>
    /// A value missing from the list gives null, so the entry refuses it and keeps its old value;
    /// BepInEx instead clamps such a value to the list's first item.
    /// </summary>
    public override object Clamp(object value) => IsValid(value) ? value : null;

    public override bool IsValid(object value) => value is T item && AcceptableValues.Contains(item);

    public override string ToDescriptionString() =>
        "Allowed values: " + string.Join(", ", AcceptableValues.Select(value => TomlTypeConverter.ConvertToString(value, typeof(T))));
}

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
{
    private static readonly ManualLogSource Log = new("BepInEx");

    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // A text the converter cannot read is logged and leaves the value as it was.
    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            Log.LogWarning($"{Definition} in {ConfigFile.ConfigFilePath} keeps its value: \"{value}\" cannot be read as {SettingType.Name} ({e.Message})");
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description) => _value = defaultValue;

    public event EventHandler SettingChanged;

    // Kept within the acceptable values: a range clamps, a list refuses what it does not hold.
    public T Value
    {
        get => _value;
        set
        {
            object taken = value;
            if (Description.AcceptableValues != null && (taken = Description.AcceptableValues.Clamp(value)) == null)
                return;
            if (Equals(_value, taken))
                return;
            _value = (T)taken;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
