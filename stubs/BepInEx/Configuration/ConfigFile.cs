// Stands in for the BepInEx mod loader's configuration: a plug-in's .cfg file. It is read when
// made, Bind takes a setting's value from it (or writes the default with its description), and
// every change is saved back as [Section] blocks of "Key = Value" lines.
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}

public sealed class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private readonly BepInPlugin? _owner;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>Whether each change of a value is saved at once (on by default, as in the loader).</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>Lines of the file that no Bind has claimed yet, kept so saving does not drop them.</summary>
    public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

    public event EventHandler<SettingChangedEventArgs>? SettingChanged;
    public event EventHandler? ConfigReloaded;

    // Warnings about the file (a value that could not be read) go to the loader's own log.
    internal static ManualLogSource Log { get; } = new("BepInEx");

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    /// <summary>
    /// The entry for a setting: the one already bound, or a new one holding the file's value when
    /// the file has a line for it, else the default. The file is saved so the entry's lines are in it.
    /// </summary>
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription? configDescription = null)
    {
        if (!TomlText.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        if (_entries.TryGetValue(configDefinition, out var bound))
            return bound as ConfigEntry<T> ?? throw new InvalidOperationException(
                $"The setting {configDefinition} is already bound as {bound.SettingType.Name}, not {typeof(T).Name}.");

        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        _entries[configDefinition] = entry;
        if (OrphanedEntries.Remove(configDefinition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Reads the file again; bound entries take the values it now holds.</summary>
    public void Reload()
    {
        OrphanedEntries.Clear();
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            var equals = line.IndexOf('=');
            // A line that is not "Key = Value", or a key outside any section, says nothing.
            if (equals <= 0 || section.Length == 0) continue;
            ConfigDefinition definition;
            try { definition = new ConfigDefinition(section, line[..equals].Trim()); }
            catch (ArgumentException) { continue; }
            OrphanedEntries[definition] = line[(equals + 1)..].Trim();
        }
        // Values are set with saving off, so reading the file does not rewrite it on every line.
        var save = SaveOnConfigSet;
        SaveOnConfigSet = false;
        try
        {
            foreach (var entry in _entries.Values)
                if (OrphanedEntries.Remove(entry.Definition, out var text)) entry.SetSerializedValue(text);
        }
        finally { SaveOnConfigSet = save; }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes every bound and unclaimed setting, grouped by section in name order.</summary>
    public void Save()
    {
        var lines = new List<string>();
        if (_owner != null)
        {
            lines.Add($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            lines.Add("## Plugin GUID: " + _owner.GUID);
            lines.Add("");
        }
        var all = _entries.Values.Select(entry => (entry.Definition, Entry: (ConfigEntryBase?)entry, Text: entry.GetSerializedValue()))
            .Concat(OrphanedEntries.Select(orphan => (Definition: orphan.Key, Entry: (ConfigEntryBase?)null, Text: orphan.Value)));
        foreach (var section in all.GroupBy(item => item.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            lines.Add("[" + section.Key + "]");
            foreach (var item in section)
            {
                lines.Add("");
                if (item.Entry != null) lines.AddRange(item.Entry.CommentLines());
                lines.Add(item.Definition.Key + " = " + item.Text);
            }
            lines.Add("");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllLines(ConfigFilePath, lines);
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changed)
    {
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
        if (SaveOnConfigSet) Save();
    }
}
