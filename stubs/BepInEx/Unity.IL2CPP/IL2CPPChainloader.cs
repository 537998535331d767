// Stands in for the BepInEx IL2CPP mod loader: the chainloader that loads plug-ins. Start lays
// out the loader's folders under a root the host gives; LoadPlugin does the loader's part for one
// plug-in (its config file and log, its PluginInfo, then the plug-in object and its Load call).
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public sealed class IL2CPPChainloader
{
    private static readonly ManualLogSource LoaderLog = new("BepInEx");

    private IL2CPPChainloader() { }

    /// <summary>The running loader; null before Start.</summary>
    public static IL2CPPChainloader? Instance { get; private set; }

    /// <summary>The loaded plug-ins by id.</summary>
    public Dictionary<string, PluginInfo> Plugins { get; } = new();

    /// <summary>
    /// Starts a fresh loader with its folders under <paramref name="bepInExRoot"/> (made if missing:
    /// config/ and plugins/), replacing any earlier one and its list of plug-ins.
    /// </summary>
    public static IL2CPPChainloader Start(string bepInExRoot)
    {
        Paths.SetRoot(bepInExRoot);
        return Instance = new IL2CPPChainloader();
    }

    /// <summary>
    /// Loads one plug-in as the loader does: reads its BepInPlugin attribute, makes its config file
    /// (&lt;root&gt;/config/&lt;id&gt;.cfg) and its log, records its PluginInfo (Location = the DLL's
    /// path; by default the assembly the type is in), creates it and calls Load. A Load that throws
    /// is logged as the loader logs it, and the exception is passed on to the host.
    /// </summary>
    public BasePlugin LoadPlugin(Type pluginType, string? location = null)
    {
        if (!typeof(BasePlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            throw new ArgumentException(pluginType + " is not a plug-in class (a BasePlugin).", nameof(pluginType));
        var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
            ?? throw new ArgumentException(pluginType + " has no BepInPlugin attribute.", nameof(pluginType));
        if (Plugins.ContainsKey(metadata.GUID))
            throw new InvalidOperationException($"A plug-in with the id {metadata.GUID} is already loaded.");

        var info = new PluginInfo(metadata, location ?? pluginType.Assembly.Location);
        // Recorded before Load, so the plug-in finds itself in Plugins while loading.
        Plugins[metadata.GUID] = info;
        LoaderLog.LogInfo($"Loading [{info}]");
        var config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        var log = new ManualLogSource(metadata.Name);

        var plugin = (BasePlugin)Activator.CreateInstance(pluginType, nonPublic: true)!;
        plugin.Log = log;
        plugin.Config = config;
        info.Instance = plugin;
        try
        {
            plugin.Load();
        }
        catch (Exception error)
        {
            LoaderLog.LogError($"Error loading [{info}]: {error}");
            throw;
        }
        return plugin;
    }
}
