// Stands in for the BepInEx mod loader's configuration: a setting's description (written above
// it in the .cfg file) and the values it accepts.
namespace BepInEx.Configuration;

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags ?? [];
    }

    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
    public object[] Tags { get; }

    public static ConfigDescription Empty { get; } = new("");
}

/// <summary>Limits a setting's values; a value outside them is brought back in when set.</summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }
    public abstract object Clamp(object value);
    /// <summary>The comment line written above the setting in the .cfg file.</summary>
    public abstract string ToDescriptionString();
}
