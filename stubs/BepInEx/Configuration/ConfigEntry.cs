// Stands in for the BepInEx mod loader's configuration: one bound setting of a .cfg file. Setting
// Value to something new saves the file and raises SettingChanged.
namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object? defaultValue, ConfigDescription? description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description ?? ConfigDescription.Empty;
        if (Description.AcceptableValues is { } acceptable && acceptable.ValueType != settingType)
            throw new ArgumentException($"The acceptable values of {definition} are {acceptable.ValueType.Name}, not {settingType.Name}.");
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object? DefaultValue { get; }
    public abstract object? BoxedValue { get; set; }

    public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);

    /// <summary>
    /// Sets the value from its text in the file. Text the type cannot read is reported and
    /// ignored, so the entry keeps the value it had.
    /// </summary>
    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlText.Read(value, SettingType);
        }
        catch (FormatException error)
        {
            ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {error.Message}; Value: {value}");
        }
    }

    protected T ClampValue<T>(T value) =>
        Description.AcceptableValues is { } acceptable && value is not null ? (T)acceptable.Clamp(value) : value;

    /// <summary>Tells the file, which saves and raises its event, then this entry's listeners.</summary>
    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    /// <summary>The lines written for this entry in the .cfg file (without the Key = Value line).</summary>
    internal IEnumerable<string> CommentLines()
    {
        if (!string.IsNullOrEmpty(Description.Description))
            foreach (var line in Description.Description.Split('\n'))
                yield return "## " + line.TrimEnd('\r');
        yield return "# Setting type: " + SettingType.Name;
        yield return "# Default value: " + TomlText.Write(DefaultValue, SettingType);
        if (Description.AcceptableValues is { } acceptable) yield return acceptable.ToDescriptionString();
        else if (SettingType.IsEnum) yield return "# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = ClampValue(defaultValue);
    }

    /// <summary>Raised after Value changed (and the file was saved).</summary>
    public event EventHandler? SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            // Setting the value it already has changes nothing, so nothing is saved or raised.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            OnSettingChanged(this);
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object? BoxedValue
    {
        get => Value;
        set => Value = (T)value!;
    }
}
