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
    public abstract bool IsValid(object value);
    /// <summary>The comment line written above the setting in the .cfg file.</summary>
    public abstract string ToDescriptionString();
}

/// <summary>Values from MinValue to MaxValue, both included.</summary>
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The range's maximum is below its minimum.", nameof(maxValue));
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + TomlText.Write(MinValue, typeof(T)) + " to " + TomlText.Write(MaxValue, typeof(T));
}
