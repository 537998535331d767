// Stands in for the BepInEx IL2CPP mod loader: the base class of a plug-in. The stand-in
// chainloader gives it its log and config file, then calls Load.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    /// <summary>The plug-in's log, named after the plug-in.</summary>
    public ManualLogSource Log { get; internal set; } = null!;

    /// <summary>The plug-in's settings file, &lt;root&gt;/config/&lt;plug-in id&gt;.cfg.</summary>
    public ConfigFile Config { get; internal set; } = null!;

    /// <summary>Called once by the loader, after Log and Config are set.</summary>
    public abstract void Load();
}
