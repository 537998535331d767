// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: a plug-in
// hands over its loader config file once (Adopt), then binds its settings into it by plug-in id.
using BepInEx.Configuration;

namespace ForgeCore;

public static class Settings
{
    private static readonly Dictionary<string, ConfigFile> Files = new(StringComparer.Ordinal);

    /// <summary>Makes <paramref name="file"/> the settings file of the plug-in; a later Adopt replaces it.</summary>
    public static void Adopt(string pluginId, ConfigFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        lock (Files) Files[pluginId] = file;
    }

    /// <summary>
    /// The entry [section] key of the plug-in's adopted file: its value is the file's when the file
    /// has one the type can read, else the default, written into the file with its description.
    /// </summary>
    public static ConfigEntry<T> Bind<T>(string pluginId, string section, string key, T defaultValue, string description,
        AcceptableValueBase? acceptableValues = null)
    {
        ConfigFile? file;
        lock (Files) Files.TryGetValue(pluginId, out file);
        if (file == null)
            throw new InvalidOperationException($"{pluginId} has no settings file: Settings.Adopt must come before Settings.Bind.");
        return file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}
