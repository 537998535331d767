using System;
using System.Text;

namespace ForgeUI;

/// <summary>
/// One key and the modifiers held with it, for example Ctrl+Shift+G; <see cref="None"/> is no key
/// at all. Its text form (<see cref="ToString"/>) is the one the key bindings file holds.
/// </summary>
public readonly struct KeyChord : IEquatable<KeyChord>
{
    private const string NoneText = "None";

    // Null for the default value, so default(KeyChord) is None as well; Key hides the difference.
    private readonly string? _key;

    /// <summary>No key bound: the action never fires from the keyboard or mouse.</summary>
    public static KeyChord None => default;

    /// <summary>
    /// A key with its modifiers. An empty key gives <see cref="None"/>. The key's own modifier is
    /// dropped from <paramref name="mods"/> (Ctrl+LeftControl is LeftControl), because the key
    /// reading leaves that modifier out when it compares the held modifiers with the chord's.
    /// </summary>
    public KeyChord(string key, KeyMods mods)
    {
        if (string.IsNullOrEmpty(key))
        {
            _key = null;
            Mods = KeyMods.None;
            return;
        }

        _key = key;
        Mods = mods & ~KeyChords.ModOf(key);
    }

    /// <summary>The engine's name of the key, such as "G", "Mouse3" or "LeftControl"; empty for <see cref="None"/>.</summary>
    public string Key => _key ?? "";

    /// <summary>The modifiers that must be held with the key.</summary>
    public KeyMods Mods { get; }

    /// <summary>True when no key is bound.</summary>
    public bool IsNone => string.IsNullOrEmpty(_key);

    /// <summary>
    /// The file's form: the modifiers in the order Ctrl, Shift, Alt, each followed by '+', then the
    /// key; "None" for no key. <see cref="TryParse"/> reads it back to an equal chord.
    /// </summary>
    public override string ToString()
    {
        if (IsNone) return NoneText;
        var text = new StringBuilder();
        if ((Mods & KeyMods.Ctrl) != 0) text.Append("Ctrl+");
        if ((Mods & KeyMods.Shift) != 0) text.Append("Shift+");
        if ((Mods & KeyMods.Alt) != 0) text.Append("Alt+");
        return text.Append(_key).ToString();
    }

    /// <summary>
    /// Reads a chord in the file's form. Parts are split at '+' and trimmed; every part but the last
    /// is a modifier (Ctrl or Control, Shift, Alt, in any case and order); the last is the key, which
    /// <paramref name="known"/> turns into the engine's own spelling, or refuses with null. "None" on
    /// its own is no key. On failure <paramref name="problem"/> says why, in words that follow
    /// "the key is wrong: ".
    /// </summary>
    public static bool TryParse(string? text, Func<string, string?> known, out KeyChord chord, out string problem)
    {
        chord = None;
        problem = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            // An empty value is refused rather than read as no key, so a half-written line in the
            // file does not silently unbind an action.
            problem = "no key is given (write " + NoneText + " for no key)";
            return false;
        }

        var parts = text.Split('+');
        var mods = KeyMods.None;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            var part = parts[i].Trim();
            if (part.Length == 0) { problem = "'" + text.Trim() + "' has an empty part between its '+' signs"; return false; }
            var mod = ModNamed(part);
            if (mod == KeyMods.None) { problem = "'" + part + "' is not Ctrl, Shift or Alt"; return false; }
            mods |= mod;
        }

        var key = parts[^1].Trim();
        if (key.Length == 0) { problem = "'" + text.Trim() + "' names no key after its last '+'"; return false; }
        if (string.Equals(key, NoneText, StringComparison.OrdinalIgnoreCase))
        {
            if (mods != KeyMods.None) { problem = "'" + text.Trim() + "' puts modifiers on " + NoneText; return false; }
            return true;
        }

        var canonical = known(key);
        if (string.IsNullOrEmpty(canonical))
        {
            // A modifier name in the key's place most likely means the modifier key itself, which
            // the engine names by side.
            problem = ModNamed(key) != KeyMods.None
                ? "'" + key + "' is a modifier, not a key (bind the key itself, for example LeftControl)"
                : "'" + key + "' is not a keyboard key or mouse button";
            return false;
        }

        chord = new KeyChord(canonical, mods);
        return true;
    }

    // The modifier a word in the file stands for; None when it is no modifier.
    private static KeyMods ModNamed(string word)
    {
        if (string.Equals(word, "Ctrl", StringComparison.OrdinalIgnoreCase) || string.Equals(word, "Control", StringComparison.OrdinalIgnoreCase)) return KeyMods.Ctrl;
        if (string.Equals(word, "Shift", StringComparison.OrdinalIgnoreCase)) return KeyMods.Shift;
        if (string.Equals(word, "Alt", StringComparison.OrdinalIgnoreCase)) return KeyMods.Alt;
        return KeyMods.None;
    }

    /// <summary>
    /// Same key, ignoring case as the rest of the key code does when it compares key names, and the
    /// same modifiers. Every <see cref="None"/> is equal.
    /// </summary>
    public bool Equals(KeyChord other) =>
        string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase) && Mods == other.Mods;

    public override bool Equals(object? obj) => obj is KeyChord other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Key), Mods);

    public static bool operator ==(KeyChord left, KeyChord right) => left.Equals(right);

    public static bool operator !=(KeyChord left, KeyChord right) => !left.Equals(right);
}
