using System;
using System.Globalization;

namespace ForgeUI;

// The label drawn beside a timed mechanic: its name, then the seconds left, turning urgent near the end.
internal static class Countdown
{
    internal const float UrgentSeconds = 3f;
    internal const string UrgentHex = "FF5A3C";
    internal const string NameHex = "D5DEE4";
    internal const float NearReach = 2.4f;

    // The time left to the tenth, halves rounding away from zero.
    internal static decimal Tenth(float remaining)
    {
        // Rounds in decimal, so a float that lands exactly on a half rounds up. Example: 2.25
        // gives 2.3. Negative time reads as zero.
        return decimal.Round((decimal)Math.Max(0f, remaining), 1, MidpointRounding.AwayFromZero);
    }

    internal static bool Urgent(float remaining)
    {
        // Exactly three seconds already counts as urgent.
        return remaining <= UrgentSeconds;
    }

    internal static string NamePart(string name)
    {
        // noparse shows tags inside a name as text instead of applying them.
        return "<color=#" + NameHex + "><size=78%><cspace=0.06em><noparse>" + name.ToUpperInvariant() + "</noparse></cspace></size></color>";
    }

    // Seconds and tenths in fixed-width digits, larger once urgent.
    internal static string Digits(float remaining)
    {
        // The "0.0" format with the invariant culture always yields one '.', which the split
        // relies on.
        var text = Math.Max(0f, remaining).ToString("0.0", CultureInfo.InvariantCulture);
        var point = text.IndexOf('.');
        return "<size=" + (Urgent(remaining) ? "150" : "128") + "%><b><mspace=0.58em>" + text.Substring(0, point)
            + "</mspace>.<mspace=0.58em>" + text.Substring(point + 1) + "</mspace></b></size>";
    }

    internal static string Label(string namePart, float remaining, string accentHex, string seconds)
    {
        return namePart + "<space=0.8em><color=#" + (Urgent(remaining) ? UrgentHex : accentHex) + "><size=74%>" + seconds + "</size></color>";
    }

    // Where the label stands: towards the target from the eye, at least NearReach out, offset to the side
    // by gap times that reach and lifted a little above the target.
    internal static (float X, float Y, float Z) Beside(float eyeX, float eyeY, float eyeZ, float forwardX, float forwardZ,
        float x, float y, float z, float gap)
    {
        var dx = x - eyeX;
        var dz = z - eyeZ;
        var flat = MathF.Sqrt(dx * dx + dz * dz);
        float dirX, dirZ;
        // With the target nearly straight above or below the eye, the player's facing gives the
        // direction, and +Z does when that is degenerate too.
        if (flat > 0.05f)
        {
            dirX = dx / flat;
            dirZ = dz / flat;
        }
        else
        {
            var forward = MathF.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            if (forward * forward > 0.0001f)
            {
                dirX = forwardX / forward;
                dirZ = forwardZ / forward;
            }
            else
            {
                dirX = 0f;
                dirZ = 1f;
            }
        }

        var reach = MathF.Max(flat, NearReach);
        // The eye's height above the target less 0.15, clamped to 1..2.4, plus 2% of the reach.
        var lift = Math.Clamp(eyeY - y - 0.15f, 1f, NearReach) + reach * 0.02f;
        var side = MathF.Max(0.5f, reach * gap);
        // The side offset runs along (dirZ, -dirX), perpendicular to the direction. Example: reach
        // 10 and gap 0.1 give a 1m offset, never less than 0.5m.
        return (eyeX + dirX * reach + dirZ * side, y + lift, eyeZ + dirZ * reach - dirX * side);
    }
}
