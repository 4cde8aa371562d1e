// Stand-in for BepInEx.Configuration's ConfigEntryBase and ConfigEntry<T> (written from the plug-in's callers; not BepInEx's code).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description ?? new ConfigDescription("");
        DefaultValue = ClampValue(defaultValue);
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => Serialize(BoxedValue, SettingType);

    public void SetSerializedValue(string value) => BoxedValue = Deserialize(value, SettingType);

    protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

    internal static string Serialize(object value, Type type)
    {
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        // Strings are written as is; BepInEx's converter escapes backslashes, quotes and newlines
        // in string settings.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    internal static object Deserialize(string text, Type type)
    {
        text = text.Trim();
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        value = (T)DefaultValue;
    }

    public T Value
    {
        get => value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
            this.value = clamped;
            // Only saves; BepInEx also raises SettingChanged events on the entry and its file
            // here, which this stub lacks.
            ConfigFile.OnSettingSet();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
