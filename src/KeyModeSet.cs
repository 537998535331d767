using System;

namespace ForgeUI;

/// <summary>
/// The rules about a key action's trigger modes (Press, Release, Tap, Hold, Double): reading one from
/// the key bindings file, checking it against an action's allowed set, stepping to the next one, and
/// which modes wait on a hold time or can hand the key's press back to the game.
/// </summary>
internal static class KeyModeSet
{
    // In KeyMode order, which is also the order Next steps through.
    private static readonly KeyMode[] Modes = { KeyMode.Press, KeyMode.Release, KeyMode.Tap, KeyMode.Hold, KeyMode.Double };

    /// <summary>
    /// Reads a mode by its name as the file writes it (KeyMode's own name: Press, Release, Tap, Hold
    /// or Double), ignoring case and surrounding spaces. Numbers are refused even where they would
    /// cast to a mode, so the file only ever holds names.
    /// </summary>
    internal static bool TryParse(string? text, out KeyMode mode)
    {
        var name = (text ?? "").Trim();
        foreach (var candidate in Modes)
        {
            if (string.Equals(name, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                mode = candidate;
                return true;
            }
        }

        mode = KeyMode.Press;
        return false;
    }

    /// <summary>
    /// Whether the set has the mode: KeyMode is a bit position, so Tap (2) is the bit 1 &lt;&lt; 2,
    /// KeyModes.Tap.
    /// </summary>
    internal static bool Allows(KeyModes allowed, KeyMode mode) => ((int)allowed & (1 << (int)mode)) != 0;

    /// <summary>
    /// The next allowed mode after the current one in the order Press, Release, Tap, Hold, Double,
    /// wrapping from Double back to Press. The current mode comes back when no other mode is allowed,
    /// which the settings page reads as "nothing to choose".
    /// </summary>
    internal static KeyMode Next(KeyModes allowed, KeyMode current)
    {
        var start = Array.IndexOf(Modes, current);
        for (var step = 1; step <= Modes.Length; step++)
        {
            var candidate = Modes[(start + step) % Modes.Length];
            if (candidate == current) break;
            if (Allows(allowed, candidate)) return candidate;
        }

        return current;
    }

    /// <summary>
    /// The modes that wait out the hold time before they know what the press was: a Tap is a press
    /// let go before it, a Hold one still down after it. Only these read the hold time.
    /// </summary>
    internal static bool Defers(KeyMode mode) => mode is KeyMode.Tap or KeyMode.Hold;

    /// <summary>
    /// The modes whose key can also reach the game: a Tap held too long and a Hold let go early are
    /// given to the game, and the first press of a Double goes straight through. Press and Release
    /// keep every press of their key.
    /// </summary>
    internal static bool HandsBack(KeyMode mode) => mode is KeyMode.Tap or KeyMode.Hold or KeyMode.Double;
}
