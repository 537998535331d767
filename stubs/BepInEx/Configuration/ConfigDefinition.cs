// Stands in for the BepInEx mod loader's configuration: where a setting lives in its .cfg file,
// [Section] and Key, compared exactly.
namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    // Characters that would break the file's line format if a section or key held them.
    private static readonly char[] Forbidden = ['=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']'];

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section));
        Check(key, nameof(key));
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    private static void Check(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("A config " + name + " cannot be empty.", name);
        if (text != text.Trim() || text.IndexOfAny(Forbidden) >= 0)
            throw new ArgumentException($"The config {name} '{text}' has surrounding spaces or one of = \\n \\t \\ \" ' [ ].", name);
    }

    public bool Equals(ConfigDefinition? other) =>
        other is not null && string.Equals(Section, other.Section, StringComparison.Ordinal)
        && string.Equals(Key, other.Key, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}
