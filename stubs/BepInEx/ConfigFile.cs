// Stand-in for BepInEx.Configuration's ConfigFile (written from the plug-in's callers; not BepInEx's code).
// Reads and writes a plain .cfg file: "[Section]" lines, "#" comment lines, "Key = value" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values read from the file for settings not bound yet.
    private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin owner;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public int Count => entries.Count;
    public ConfigEntryBase this[ConfigDefinition key] => entries[key];

    public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + definition + " is already bound with type " + existing.SettingType.Name);

        // No check that T can be serialized; BepInEx's Bind throws ArgumentException for
        // unsupported setting types.
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        entries[definition] = entry;
        if (orphans.Remove(definition, out string text))
            TryApply(entry, text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>
    /// Raises no event; BepInEx's Reload ends by raising the file's ConfigReloaded event.
    /// </summary>
    public void Reload()
    {
        orphans.Clear();
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
            string text = line.Substring(eq + 1).Trim();
            if (entries.TryGetValue(definition, out ConfigEntryBase entry)) TryApply(entry, text);
            else orphans[definition] = text;
        }
    }

    public void Save()
    {
        var sb = new StringBuilder();
        if (owner != null)
            sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine()
              .Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();

        var keys = entries.Keys.Concat(orphans.Keys).OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
        string section = null;
        foreach (ConfigDefinition definition in keys)
        {
            if (definition.Section != section)
            {
                section = definition.Section;
                sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
            }
            if (entries.TryGetValue(definition, out ConfigEntryBase entry))
            {
                foreach (string line in entry.Description.Description.Split('\n'))
                    if (line.Trim().Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
                sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultValue, entry.SettingType)).AppendLine();
                // BepInEx also lists an enum setting's names under "# Acceptable values:" when no
                // acceptable values are given; this stub writes nothing extra for enums.
                if (entry.Description.AcceptableValues != null)
                    sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                sb.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine().AppendLine();
            }
            else
                sb.Append(definition.Key).Append(" = ").Append(orphans[definition]).AppendLine().AppendLine();
        }

        string directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    internal void OnSettingSet()
    {
        if (SaveOnConfigSet) Save();
    }

    // A value that does not parse leaves the setting as it was.
    private void TryApply(ConfigEntryBase entry, string text)
    {
        bool saving = SaveOnConfigSet;
        SaveOnConfigSet = false;
        // Bad text is dropped silently here; in BepInEx, SetSerializedValue catches the parse
        // failure itself and logs a warning.
        try { entry.SetSerializedValue(text); }
        catch (FormatException) { }
        catch (OverflowException) { }
        catch (ArgumentException) { }
        finally { SaveOnConfigSet = saving; }
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
