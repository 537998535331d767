using System;

namespace ForgeUI;

public readonly struct CompassPoint
{
    public CompassPoint(CompassPointKind kind, float azimuth, float distance, int slot, bool playerColour,
        float r, float g, float b, bool mod = false)
    {
        Kind = kind;
        Azimuth = azimuth;
        Distance = distance;
        Slot = slot;
        PlayerColour = playerColour;
        R = r;
        G = g;
        B = b;
        Mod = mod;
    }

    public CompassPointKind Kind { get; }
    public float Azimuth { get; }
    public float Distance { get; }
    public int Slot { get; }
    public bool PlayerColour { get; }

    // A mod tint is that tint's own hue and already faithful, while the skin hue would flip it the way it
    // flips an element's own colour. Untinted keeps its own, which is faithful too: kind and distance carry
    // the meaning there, through the glyph and the rise-and-fall ramp.
    public bool Mod { get; }
    public float R { get; }
    public float G { get; }
    public float B { get; }
}

public static class CompassPoints
{
    /// <summary>
    /// Matches the number of glyph entries.
    /// </summary>
    public const int Kinds = 17;

    public static bool Shown(CompassPointKind kind, bool teammates)
    {
        // The teammates flag hides teammates only. Every other kind always shows.
        return teammates || kind != CompassPointKind.Teammate;
    }

    /// <summary>
    /// Each entry holds line segments as x1, y1, x2, y2 in -1..1 units. Entries are indexed by the
    /// kind's number, so their order must follow the enum.
    /// </summary>
    static readonly float[][] Glyphs =
    {
        new[] { 0f, 1f, 1f, 0f, 1f, 0f, 0f, -1f, 0f, -1f, -1f, 0f, -1f, 0f, 0f, 1f },                  // Teammate — rhombus
        new[] { -1f, -1f, 1f, 1f, -1f, 1f, 1f, -1f },                                                   // Boss     — X
        new[] { -0.6f, -1f, -0.6f, 0.7f, 0f, -1f, 0f, 1f, 0.6f, -1f, 0.6f, 0.7f },                      // Aura     — claws
        new[] { 0f, -1f, 0f, 1f, -1f, 0f, 1f, 0f },                                                     // Encounter — cross
        new[] { -1f, 1f, 1f, 1f, 0f, 1f, 0f, -1f },                                                     // Temporary — ring with spoke
        new[] { 0f, 1f, 0.87f, 0.5f, 0.87f, 0.5f, 0.87f, -0.5f, 0.87f, -0.5f, 0f, -1f, 0f, -1f, -0.87f, -0.5f, -0.87f, -0.5f, -0.87f, 0.5f, -0.87f, 0.5f, 0f, 1f }, // Resource — hexagon
        new[] { -0.8f, -0.8f, 0.8f, -0.8f, 0.8f, -0.8f, 0.8f, 0.8f, 0.8f, 0.8f, -0.8f, 0.8f, -0.8f, 0.8f, -0.8f, -0.8f }, // Energy — square
        new[] { -0.8f, -0.8f, 0.8f, -0.8f, 0.8f, -0.8f, 0.8f, 0.8f, 0.8f, 0.8f, -0.8f, 0.8f, -0.8f, 0.8f, -0.8f, -0.8f, -0.8f, 0.2f, 0.8f, 0.2f }, // Consumable — card
        new[] { -1f, 1f, 1f, 1f, 1f, 1f, 1f, -0.3f, 1f, -0.3f, -1f, -0.3f, -1f, -0.3f, -1f, 1f, 0f, -0.3f, 0f, -1f, -0.5f, -1f, 0.5f, -1f }, // Ability — chevron
        new[] { -0.8f, -1f, -0.8f, 1f, -0.8f, 1f, 0.8f, 1f, 0.8f, 1f, 0.8f, -1f, 0f, 1f, 0f, -1f },    // Artifact — key
        new[] { 0.3f, 1f, -0.4f, 0f, -0.4f, 0f, 0.4f, 0f, 0.4f, 0f, -0.3f, -1f },                      // Collectible — sigil
        new[] { 0f, 1f, 1f, -0.8f, 1f, -0.8f, -1f, -0.8f, -1f, -0.8f, 0f, 1f, 0f, 0.4f, 0f, -0.3f },   // Interaction — pointer
        new[] { -0.7f, -1f, -0.7f, 1f, -0.7f, 1f, 0.8f, 0.6f, 0.8f, 0.6f, -0.7f, 0.2f },               // MenuSlot1 — classic K
        new[] { -0.5f, -1f, 0.5f, -1f, 0.5f, -1f, 0.5f, 1f, 0.5f, 1f, -0.5f, 1f, -0.5f, 1f, -0.5f, -1f, -0.5f, 0.4f, 0.5f, 0.4f }, // MenuSlot2 — F
        new[] { 0f, 1f, 0f, 0.55f, 0f, -1f, 0f, -0.55f, 1f, 0f, 0.55f, 0f, -1f, 0f, -0.55f, 0f, 0f, 0.3f, 0.3f, 0f, 0.3f, 0f, 0f, -0.3f, 0f, -0.3f, -0.3f, 0f, -0.3f, 0f, 0f, 0.3f }, // MenuSlot3 — plus/cross
        new[] { 0f, 1f, 1f, 0f, 1f, 0f, 0f, -1f, 0f, -1f, -1f, 0f, -1f, 0f, 0f, 1f, 0f, 0.4f, 0.4f, 0f, 0.4f, 0f, 0f, -0.4f, 0f, -0.4f, -0.4f, 0f, -0.4f, 0f, 0f, 0.4f }, // MenuSlot4 — diamond outline
        new[] { -0.8f, -0.7f, 0f, 0.9f, 0f, 0.9f, 0.8f, -0.7f, 0.8f, -0.7f, 0f, -0.2f, 0f, -0.2f, -0.8f, -0.7f }, // MenuSlotP — inverted triangle
    };

    public static System.ReadOnlySpan<float> Glyph(CompassPointKind kind)
    {
        // A kind past the table draws the first glyph.
        return (int)kind < Glyphs.Length ? Glyphs[(int)kind] : Glyphs[0];
    }
}

// The latest projection, reused across frames.
internal sealed class CompassReading
{
    /// <summary>
    /// Parallel arrays, where index i of each describes the same point.
    /// </summary>
    readonly float[] _x, _y, _z, _r, _g, _b;
    readonly CompassPointKind[] _kind;
    readonly bool[] _player, _mod;
    readonly int[] _slot;
    readonly CompassPoint[] _points;

    public CompassReading(int capacity)
    {
        // At least one slot.
        capacity = Math.Max(1, capacity);
        _x = new float[capacity]; _y = new float[capacity]; _z = new float[capacity];
        _r = new float[capacity]; _g = new float[capacity]; _b = new float[capacity];
        _kind = new CompassPointKind[capacity];
        _player = new bool[capacity];
        _mod = new bool[capacity];
        _slot = new int[capacity];
        _points = new CompassPoint[capacity];
    }

    public int Capacity => _x.Length;
    public int Count { get; private set; }

    /// <summary>
    /// Old entries stay in the arrays but fall outside Count until Add overwrites them.
    /// </summary>
    public void Begin() { Count = 0; }

    public bool Add(float x, float y, float z, CompassPointKind kind, int slot, bool playerColour,
        float r, float g, float b, bool mod = false)
    {
        // A full reading or a non-finite position is refused, and the false tells the caller.
        if (Count >= _x.Length || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return false;

        var i = Count++;
        _x[i] = x; _y[i] = y; _z[i] = z;
        _kind[i] = kind;
        _slot[i] = slot;
        _player[i] = playerColour;
        _mod[i] = mod;
        // Points without a player or mod colour are stored as white.
        if (playerColour || mod) { _r[i] = r; _g[i] = g; _b[i] = b; }
        else { _r[i] = _g[i] = _b[i] = 1f; }

        return true;
    }

    // Once per frame, against the player as it is now rather than as the stream last read it.
    public void Locate(float eyeX, float eyeY, float eyeZ, float forwardX, float forwardZ)
    {
        // Runs over the points added since Begin. Get reads what the last Locate wrote.
        for (var i = 0; i < Count; i++)
        {
            var dx = _x[i] - eyeX;
            var dy = _y[i] - eyeY;
            var dz = _z[i] - eyeZ;
            var azimuth = Bearing.Relative(forwardX, forwardZ, dx, dz);
            // The distance is straight-line and includes height, while the bearing uses only the
            // horizontal offset.
            var distance = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            _points[i] = new CompassPoint(_kind[i], azimuth, distance, _slot[i], _player[i], _r[i], _g[i], _b[i], _mod[i]);
        }
    }

    // The matching point, with bearing and distance as of the last Locate.
    public CompassPoint Get(int index)
    {
        if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
        return _points[index];
    }
}
