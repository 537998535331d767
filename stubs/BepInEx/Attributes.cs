// Stands in for the BepInEx mod loader: the attributes a plug-in class carries, read by the
// stand-in chainloader when it loads the plug-in.
namespace BepInEx;

/// <summary>Names a plug-in: its id (GUID), shown name and version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

/// <summary>Another plug-in this one needs, by id and a version range such as ">=1.0.0".</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID, string MinimumVersion = "")
    {
        this.DependencyGUID = DependencyGUID;
        this.MinimumVersion = MinimumVersion;
    }

    public string DependencyGUID { get; }
    public string MinimumVersion { get; }
}
