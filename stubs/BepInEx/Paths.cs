// Stands in for the BepInEx mod loader: its folders, all under one root folder the host gives
// (IL2CPPChainloader.Start sets it).
namespace BepInEx;

public static class Paths
{
    /// <summary>The loader's own folder (BepInEx/ beside the game); empty until the loader starts.</summary>
    public static string BepInExRootPath { get; private set; } = "";

    /// <summary>Where plug-ins keep their .cfg files: &lt;root&gt;/config.</summary>
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    /// <summary>Where plug-in DLLs are installed: &lt;root&gt;/plugins.</summary>
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

    internal static void SetRoot(string root)
    {
        BepInExRootPath = Path.GetFullPath(root);
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(PluginPath);
    }
}
