// Stands in for the BepInEx mod loader: what the chainloader records about each loaded plug-in.
namespace BepInEx;

public sealed class PluginInfo
{
    internal PluginInfo(BepInPlugin metadata, string location)
    {
        Metadata = metadata;
        Location = location;
    }

    public BepInPlugin Metadata { get; }

    /// <summary>The path of the plug-in's DLL.</summary>
    public string Location { get; }

    /// <summary>The loaded plug-in object; null until it is created.</summary>
    public object? Instance { get; internal set; }

    public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
}
