namespace ForgeUI;

/// <summary>
/// The reading of a gauge's damage indicator, kept apart from the drawing that makes it: when a layer was
/// shortened or broken, and how much it should still glow for it.
/// </summary>
public sealed class LayerHits
{
    /// <summary>How long a shortened layer glows before settling into its reading.</summary>
    public const float HitSeconds = .18f;

    /// <summary>How long a layer glows when a drop takes it to nothing.</summary>
    public const float BreakSeconds = .3f;

    /// <summary>The smallest fall that counts as a hit.</summary>
    public const float MinDrop = .002f;

    /// <summary>
    /// -1 means there is no earlier reading, so the first value after a restart cannot count as a
    /// drop.
    /// </summary>
    private float _last = -1f;
    private float _hitAt = float.NegativeInfinity;
    private float _brokeAt = float.NegativeInfinity;

    /// <summary>Notices a drop of <paramref name="value"/> since the last call, and when it happened.</summary>
    public void Update(float value, bool shown, float now)
    {
        value = Ease.Clamp01(value);
        // Falls while hidden still update _last, so a drop that happened off screen does not flash
        // when the gauge comes back.
        if (shown && _last >= 0f && value < _last - MinDrop)
        {
            _hitAt = now;
            // Only a drop to exactly empty counts as a break, and it also marks a hit.
            if (value <= 0f) _brokeAt = now;
        }
        _last = value;
    }

    /// <summary>The glow a layer should be drawn with at <paramref name="now"/>, 0 once it has spent itself.</summary>
    public float Flash(float now)
    {
        var broke = now - _brokeAt;
        // A break outranks a hit: 0.9 falling to 0 over 0.3 seconds, against 0.6 falling to 0 over
        // 0.18 seconds for a plain hit.
        if (broke >= 0f && broke < BreakSeconds) return .9f * (1f - (broke / BreakSeconds));
        var hit = now - _hitAt;
        return hit >= 0f && hit < HitSeconds ? .6f * (1f - (hit / HitSeconds)) : 0f;
    }

    /// <summary>Forgets any standing; for when the thing depicted is no longer the one watched.</summary>
    public void Restart()
    {
        _last = -1f;
        _hitAt = _brokeAt = float.NegativeInfinity;
    }
}
