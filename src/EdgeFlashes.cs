namespace ForgeUI;

/// <summary>The ring of brackets at the screen edge marks where a hit came from.
/// It merges hits from within a few degrees, which is also what bounds it: many hits
/// from one direction show one mark rather than a wall of them.</summary>
internal sealed class EdgeFlashes
{
    /// <summary>Base decay time of a slot, scaled by the hit's strength; hits merge inside
    /// <see cref="MergeDegrees"/>.</summary>
    public float Seconds { get; set; } = 0.7f;

    public const int Slots = 6;
    public const float MergeDegrees = 25f;

    /// <summary>Brightness rises over this long before decaying, so the mark arrives
    /// rather than snapping.</summary>
    public const float Rise = 0.06f;

    private readonly float[] _azimuth = new float[Slots];
    private readonly float[] _strength = new float[Slots];
    private readonly float[] _start = new float[Slots];
    private readonly float[] _length = new float[Slots];
    private readonly bool[] _used = new bool[Slots];

    public void Hit(float azimuth, float strength, float now)
    {
        // The negated comparison also rejects a NaN strength, which a plain <= 0 test would let
        // through.
        if (!float.IsFinite(azimuth) || !(strength > 0f)) return;
        // Strength is capped at 1 and only checked to be positive, so values above 1 are allowed
        // in.
        strength = Math.Min(1f, strength);
        azimuth = Bearing.Wrap(azimuth);

        // A weaker hit from the same direction extends the old mark's life without replacing its
        // direction; a stronger one takes it over.
        int slot = -1;
        for (int i = 0; i < Slots; i++)
            if (Live(i, now) && Bearing.Between(_azimuth[i], azimuth) <= MergeDegrees) { slot = i; break; }

        if (slot >= 0)
        {
            // Compares against the current, decayed level, so a repeat hit on a fading mark can
            // take it over.
            float old = Level(slot, now);
            // The slot restarts below at full strength, so the mark never dims on a merge.
            _strength[slot] = Math.Max(old, strength);
            _azimuth[slot] = strength >= old ? azimuth : _azimuth[slot];
        }
        else
        {
            // A free slot, else the weakest one still alive.
            float pick = float.MaxValue;
            for (int i = 0; i < Slots; i++)
            {
                // A dead slot takes priority. Otherwise the dimmest live mark is evicted, so the
                // slot count bounds the marks on screen.
                if (!Live(i, now)) { slot = i; break; }
                float level = Level(i, now);
                if (level < pick) { pick = level; slot = i; }
            }
            _azimuth[slot] = azimuth;
            _strength[slot] = strength;
        }
        _used[slot] = true;
        _start[slot] = now;
        // Life scales from 0.4 to 1 of Seconds with strength: 0.28 s at near zero, 0.7 s at full.
        _length[slot] = Seconds * (0.4f + 0.6f * _strength[slot]);
    }

    public void Clear()
    {
        for (int i = 0; i < Slots; i++) _used[i] = false;
    }

    public bool Live(int i, float now) => _used[i] && now - _start[i] < _length[i];

    /// <summary>0..strength: a quick rise to the hit's strength, then the decay over its own length.</summary>
    public float Level(int i, float now)
    {
        if (!Live(i, now)) return 0f;
        float age = now - _start[i];
        // Rises linearly over Rise, then falls as 1 - InCubic over the rest of the length. The
        // floor on the divisor keeps a short length from dividing by zero.
        float shape = age < Rise ? age / Rise : 1f - Ease.InCubic((age - Rise) / Math.Max(0.001f, _length[i] - Rise));
        return _strength[i] * Ease.Clamp01(shape);
    }

    public float Azimuth(int i) => _azimuth[i];

    /// <summary>Anything alive at all, which is how the scene knows whether to keep building.</summary>
    public bool Any(float now)
    {
        for (int i = 0; i < Slots; i++) if (Live(i, now)) return true;
        return false;
    }
}
