using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ForgeUI;

// Where the player is in the world, boiled down to the few numbers the minimap shows: the zone,
// which way the player is pointed, and how high the player stands.  Each string is rebuilt only
// when its number changes.
//
// Kept out of the mod so that what reaches the strings can be checked without a running game.
internal sealed class LocationReadout
{
    // Each string is built once and handed out again after that.
    private static readonly string[] Headings = MakeHeadings();
    private readonly Dictionary<int, string> _zones = new();
    private readonly Dictionary<int, string> _altitudes = new();
    /// <summary>
    /// int.MinValue marks an unknown zone, so the first real number always counts as a change.
    /// </summary>
    private int _zone = int.MinValue;
    private int _heading = -1;
    private int _altitude = int.MinValue;

    public string Zone { get; private set; } = "";
    public string Heading { get; private set; } = "";
    public string Altitude { get; private set; } = "";
    public int Version { get; private set; }

    public void SetZone(int? number)
    {
        var value = number ?? int.MinValue;
        if (value == _zone) return;
        _zone = value;
        Zone = number is { } n ? Cached(_zones, n, v => "ZONE " + v.ToString(CultureInfo.InvariantCulture)) : "";
        Version++;
    }

    // The heading over the ground.  Pitch is not read: pointing high does not move where the
    // next step goes.  NaN clears the heading.
    public void SetHeading(float forwardX, float forwardZ)
    {
        int value;
        if (float.IsNaN(forwardX) || float.IsNaN(forwardZ)) value = -1;
        else
        {
            // A forward vector with no ground length has no heading, so the old one is kept.
            if (forwardX * forwardX + forwardZ * forwardZ < 1e-8f) return; // pointing straight up: keep the old heading
            value = HeadingDegrees(forwardX, forwardZ);
        }
        if (value == _heading) return;
        _heading = value;
        Heading = value < 0 ? "" : Headings[value];
        Version++;
    }

    public void SetAltitude(float worldY)
    {
        var value = float.IsNaN(worldY) ? int.MinValue : (int)MathF.Round(worldY);
        if (value == _altitude) return;
        _altitude = value;
        Altitude = value == int.MinValue ? "" : Cached(_altitudes, value, v => v.ToString(CultureInfo.InvariantCulture) + " M");
        Version++;
    }

    public void Clear()
    {
        SetZone(null);
        // Setting the heading to 0 first makes sure the NaN below counts as a change and raises
        // Version.
        _heading = 0;
        SetHeading(float.NaN, float.NaN);
        SetAltitude(float.NaN);
    }

    // The heading in whole degrees from 0 to 359, clockwise from north.
    internal static int HeadingDegrees(float forwardX, float forwardZ) =>
        ((int)MathF.Round(MathF.Atan2(forwardX, forwardZ) * (180f / MathF.PI)) % 360 + 360) % 360;

    /// <summary>
    /// Each letter covers 45 degrees either side, for example 44 gives N, 45 gives E and 315 gives
    /// N.
    /// </summary>
    internal static char Cardinal(int degrees) => "NESW"[((degrees + 45) / 90) % 4];

    private static string[] MakeHeadings() =>
        Enumerable.Range(0, 360).Select(d => d.ToString("000", CultureInfo.InvariantCulture) + "° " + Cardinal(d)).ToArray();

    private static string Cached(Dictionary<int, string> cache, int value, Func<int, string> make)
    {
        // Each number's text is made once and kept; nothing is ever removed from the cache.
        if (!cache.TryGetValue(value, out var text)) cache[value] = text = make(value);
        return text;
    }
}
