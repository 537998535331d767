namespace ForgeUI;

/// <summary>
/// Brings an arc to full strength for a while when its tone worsens or it starts to refill, and keeps it there
/// while it is critical; otherwise it settles at its steady alpha.
/// </summary>
public struct ArcFlare
{
    private float _until;
    private MeterTone _tone;
    private bool _refilling;

    /// <summary>Holds the arc at full strength for <paramref name="seconds"/> from <paramref name="now"/>.</summary>
    public void Flare(float now, float seconds) => _until = now + Math.Max(0f, seconds);

    /// <summary>The arc's alpha this frame.</summary>
    public float Alpha(MeterTone tone, bool refilling, float now, float steady, float seconds)
    {
        // A flare starts only when the tone rises or refilling begins; a steady or improving tone
        // does not start one.
        if (tone > _tone || (refilling && !_refilling)) Flare(now, seconds);
        _tone = tone;
        _refilling = refilling;
        // Critical keeps full strength for as long as it lasts, whatever the flare timer says.
        return tone == MeterTone.Critical || now < _until ? 1f : Ease.Clamp01(steady);
    }
}
