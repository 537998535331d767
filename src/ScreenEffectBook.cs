namespace ForgeUI;

/// <summary>Up to 64 live screen effects with generation-checked slots, folded per channel into
/// the values the renderer reads. Plain data, so the effect rules are asserted without a camera or
/// a shader.</summary>
internal sealed class ScreenEffectBook
{
    public const int Capacity = 64;
    public const int Channels = 6;

    public const float MaxBlur1080 = 6f;
    public const float MaxSplit1080 = 8f;
    public const float Off = 0.002f;

    private readonly bool[] _used = new bool[Capacity];
    private readonly bool[] _ended = new bool[Capacity];
    private readonly ScreenChannel[] _channel = new ScreenChannel[Capacity];
    private readonly int[] _priority = new int[Capacity];
    private readonly int[] _generation = new int[Capacity];
    private readonly float[] _strength = new float[Capacity];
    private readonly float[] _r = new float[Capacity], _g = new float[Capacity], _b = new float[Capacity], _a = new float[Capacity];
    private readonly float[] _start = new float[Capacity], _hold = new float[Capacity], _fadeIn = new float[Capacity], _fadeOut = new float[Capacity];
    private readonly float[] _endAt = new float[Capacity], _endLevel = new float[Capacity];
    private readonly float[] _rate = new float[Capacity];

    private readonly float[] _mergedStrength = new float[Channels], _mr = new float[Channels], _mg = new float[Channels], _mb = new float[Channels], _ma = new float[Channels], _mRate = new float[Channels];
    private readonly int[] _topPriority = new int[Channels];

    public int Count { get; private set; }

    /// <summary>Null when the values are usable, otherwise the reason for the log line.</summary>
    public static string? Problem(ScreenChannel channel, float strength, float r, float g, float b, float a, float seconds, float fadeIn, float fadeOut, float rate)
    {
        // The byte cast also makes a negative channel value out of range.
        if ((byte)channel >= Channels) return "unknown channel " + (int)channel;
        if (!float.IsFinite(strength) || strength < 0f)
            return "strength must be 0 or more";
        if (!float.IsFinite(r) || !float.IsFinite(g) || !float.IsFinite(b) || !float.IsFinite(a) || r < 0f || g < 0f || b < 0f || a < 0f || a > 1f)
            return "the colour must be finite, not negative, with alpha 0..1";
        if (!float.IsFinite(seconds) || seconds < 0f)
            return "seconds must be 0 (held until withdrawn) or more";
        if (!float.IsFinite(fadeIn) || fadeIn < 0f || !float.IsFinite(fadeOut) || fadeOut < 0f)
            return "fades must be 0 or more seconds";
        if (!float.IsFinite(rate) || rate < 0f)
            return "the pulse rate must be 0 or more per second";
        return null;
    }

    /// <summary>The first free slot, or -1 when Capacity is taken. Strength is capped at 1.</summary>
    public int Push(ScreenChannel channel, float strength, float r, float g, float b, float a, float seconds, float fadeIn, float fadeOut, int priority, float rate, float now)
    {
        var slot = -1;
        for (var i = 0; i < Capacity; i++) if (!_used[i]) { slot = i; break; }
        if (slot < 0) return -1;
        _used[slot] = true;
        _ended[slot] = false;
        _channel[slot] = channel;
        // Strength above 1 is accepted by Problem but capped here.
        _strength[slot] = Math.Min(strength, 1f);
        _r[slot] = r;
        _g[slot] = g;
        _b[slot] = b;
        _a[slot] = a;
        _start[slot] = now;
        // Seconds of 0 means held until withdrawn, stored as an endless hold.
        _hold[slot] = seconds > 0f ? seconds : float.PositiveInfinity;
        _fadeIn[slot] = fadeIn;
        _fadeOut[slot] = fadeOut;
        _priority[slot] = priority;
        _rate[slot] = rate;
        // The generation is not advanced on push; only Free advances it, so a handle taken now
        // stays valid until the slot is freed.
        Count++;
        return slot;
    }

    /// <summary>The slot's current generation, or -1 for an out-of-range slot. A stale handle and a
    /// made-up slot fail the same way.</summary>
    public int Generation(int slot) => (uint)slot < (uint)Capacity ? _generation[slot] : -1;
    public bool Live(int slot, int generation) => (uint)slot < (uint)Capacity && _used[slot] && _generation[slot] == generation;

    /// <summary>Starts the effect's fade-out from its current level rather than cutting it; false
    /// when it has already ended.</summary>
    public bool Withdraw(int slot, int generation, float now)
    {
        if (!Live(slot, generation)) return false;
        // Settling first lets an effect whose hold has already run out count as ended, so
        // withdrawing it reports false.
        Settle(slot, now);
        if (_ended[slot]) return false;
        // The fade-out starts from the current rise level, so withdrawing mid fade-in recedes from
        // that partial level rather than from full strength.
        End(slot, now, Rise(slot, now));
        return true;
    }

    /// <summary>Removes the effect at once and advances the slot's generation.</summary>
    public bool Drop(int slot, int generation)
    {
        if (!Live(slot, generation)) return false;
        Free(slot);
        return true;
    }

    /// <summary>Changes a running effect's strength and colour; its start, hold and fades stay.
    /// Ended, freed or stale slots refuse.</summary>
    public bool Set(int slot, int generation, float strength, float r, float g, float b, float a)
    {
        if (!Live(slot, generation) || _ended[slot]) return false;
        if (!float.IsFinite(strength) || strength < 0f) return false;
        _strength[slot] = Math.Min(strength, 1f);
        _r[slot] = r; _g[slot] = g; _b[slot] = b; _a[slot] = a;
        return true;
    }

    /// <summary>An effect's own level now: rising over its fade-in, held until its hold elapses
    /// (open-ended holds forever), receding over its fade-out from the level it ended at.</summary>
    public float Level(int slot, float now)
    {
        if ((uint)slot >= (uint)Capacity || !_used[slot]) return 0f;
        Settle(slot, now);
        if (!_ended[slot]) return Rise(slot, now);
        var fade = _fadeOut[slot];
        var age = now - _endAt[slot];
        // With no fade-out the level drops straight to 0 at the end time; with one it falls
        // linearly, e.g. level 0.8 and a 2-second fade give 0.4 after 1 second.
        return fade <= 0f ? (age < 0f ? _endLevel[slot] : 0f) : _endLevel[slot] * (1f - Ease.Clamp01(age / fade));
    }

    // ---- the folded per-channel values, read by the renderer -------------------------------------

    public float Strength(ScreenChannel channel) => _mergedStrength[(int)channel];
    public float R(ScreenChannel channel) => _mr[(int)channel];
    public float G(ScreenChannel channel) => _mg[(int)channel];
    public float B(ScreenChannel channel) => _mb[(int)channel];
    public float A(ScreenChannel channel) => _ma[(int)channel];
    public float Rate(ScreenChannel channel) => _mRate[(int)channel];

    /// <summary>Folds every used slot's level now into its channel: the channel shows its
    /// strongest level, in the colour and at the rate of its highest-priority effect that shows (on
    /// equal priority, the stronger). Channels with nothing at or above Off are cleared, and slots
    /// that have ended and faded to nothing are freed. True when any channel is on.</summary>
    public bool Evaluate(float now)
    {
        Span<float> topLevel = stackalloc float[Channels];
        for (var c = 0; c < Channels; c++)
        {
            _mergedStrength[c] = _mr[c] = _mg[c] = _mb[c] = _ma[c] = _mRate[c] = 0f;
            _topPriority[c] = int.MinValue;
        }
        for (var i = 0; i < Capacity; i++)
        {
            if (!_used[i]) continue;
            var level = Level(i, now);
            // Level settles the slot first, so a hold that ran out counts as ended here.
            if (_ended[i] && level <= 0f) { Free(i); continue; }
            if (level < Off) continue;
            var c = (int)_channel[i];
            _mergedStrength[c] = Math.Max(_mergedStrength[c], level);
            if (_priority[i] < _topPriority[c] || (_priority[i] == _topPriority[c] && level <= topLevel[c])) continue;
            _topPriority[c] = _priority[i];
            topLevel[c] = level;
            _mr[c] = _r[i]; _mg[c] = _g[i]; _mb[c] = _b[i]; _ma[c] = _a[i];
            _mRate[c] = _rate[i];
        }
        var any = false;
        for (var c = 0; c < Channels; c++) any |= _mergedStrength[c] >= Off;
        return any;
    }

    /// <summary>The shared pulse level: rate 0 is steady (1), anything else sits in the 0.6..1.0
    /// band.</summary>
    public static float Pulse(float rate, float now) => rate <= 0f ? 1f : 0.6f + 0.4f * Ease.Pulse(now, rate);

    /// <summary>Forgets every effect, advancing each used slot's generation.</summary>
    public void Clear()
    {
        // Freeing advances each generation, so every handle given out before Clear becomes stale.
        for (var i = 0; i < Capacity; i++) if (_used[i]) Free(i);
    }

    private float Rise(int slot, float now)
    {
        var rise = _fadeIn[slot];
        var age = now - _start[slot];
        return _strength[slot] * (rise <= 0f ? 1f : Ease.Clamp01(age / rise));
    }
    private void Settle(int slot, float now)
    {
        if (_ended[slot]) return;
        var held = _start[slot] + _hold[slot];
        // The end is backdated to the hold's expiry, so a late read still fades from where the
        // hold ended, not from the read time.
        if (now >= held) End(slot, held, Rise(slot, held));
    }
    private void End(int slot, float at, float level) { _ended[slot] = true; _endAt[slot] = at; _endLevel[slot] = level; }
    /// <summary>
    /// Ended slots stay used, and Count falls only here, until Evaluate sees them faded out or
    /// Drop or Clear frees them.
    /// </summary>
    private void Free(int slot) { _used[slot] = false; _generation[slot]++; Count--; }
}
