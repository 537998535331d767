using System;

namespace ForgeUI;

/// <summary>
/// What the key code needs to know about single key names: which modifier a key is itself. Works on
/// the engine's key names as strings, so it stays free of UnityEngine.
/// </summary>
internal static class KeyChords
{
    /// <summary>
    /// The modifier the key itself is: LeftControl and RightControl are Ctrl, LeftShift and
    /// RightShift are Shift, LeftAlt, RightAlt and AltGr are Alt (the keys HeldMods reads). Any other
    /// key, an empty name and null give None. A key bound on its own that is a modifier would
    /// otherwise count twice: once as the key and once among the held modifiers.
    /// </summary>
    internal static KeyMods ModOf(string? key)
    {
        if (string.IsNullOrEmpty(key)) return KeyMods.None;
        if (Is(key, "LeftControl") || Is(key, "RightControl")) return KeyMods.Ctrl;
        if (Is(key, "LeftShift") || Is(key, "RightShift")) return KeyMods.Shift;
        if (Is(key, "LeftAlt") || Is(key, "RightAlt") || Is(key, "AltGr")) return KeyMods.Alt;
        return KeyMods.None;
    }

    // Key names are compared without case, as the rest of the key code compares them.
    private static bool Is(string key, string name) => string.Equals(key, name, StringComparison.OrdinalIgnoreCase);
}
