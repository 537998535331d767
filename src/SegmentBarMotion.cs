using System.Globalization;

namespace ForgeUI;

/// <summary>
/// The whole life of a segmented bar's movement and its numbers, kept apart from the widget so that it can be
/// run and tested without a screen: how far the picture has travelled towards the truth, when it last crossed
/// a cell boundary downwards, whether something should be flashing, and what the number beside it reads.
/// </summary>
public sealed class SegmentBarMotion
{
    /// <summary>How close the displayed value has to be to the true one before it positions itself.</summary>
    public const float Snap = .005f;

    /// <summary>How far the picture has travelled towards the value this frame was given.</summary>
    public float Shown { get; private set; }

    /// <summary>The strength of the alarm flash, 0 to 1, to paint over the gauge.</summary>
    public float Alarm { get; private set; }

    /// <summary>The readout the number beside the bar should currently show.</summary>
    public string Readout { get; private set; } = "";

    private bool _critical;
    private float _flashAt = float.NegativeInfinity;
    /// <summary>
    /// The int.MinValue sentinels never match a real count, so the first update always writes a
    /// readout.
    /// </summary>
    private int _segment = int.MinValue;
    private bool _started;
    private int _number = int.MinValue;

    /// <summary>
    /// Empties the displayed value without waiting for the travel to carry it there, so that the next entry
    /// rolls up from empty.
    /// </summary>
    public void RollUp()
    {
        _started = true;
        Shown = 0f;
    }

    /// <summary>
    /// Asks for the picture to be rebuilt from the truth: the displayed value again, a fresh alarm automaton,
    /// and the readout again. What the widget calls when it becomes visible again, so that a gauge that has
    /// sat hidden does not wake up far from where it went to ground and roll from there.
    /// </summary>
    public void Restart()
    {
        _started = _critical = false;
        _flashAt = float.NegativeInfinity;
        _segment = _number = int.MinValue;
        Alarm = 0f;
    }

    /// <summary>
    /// Moves the picture towards <paramref name="value"/> and drives the alarm, from what it is handed.
    /// <paramref name="segments"/> is the number of cells, <paramref name="critical"/> whether the reading is
    /// the one that wants attention, <paramref name="failAt"/> below which the alarm pulses without stopping,
    /// and <paramref name="readoutMax"/> the quantity the number reads at full, 0 when there is no number.
    /// </summary>
    public void Update(float value, float dt, float now, float easeRate, int segments, bool critical, float failAt, float readoutMax)
    {
        value = Ease.Clamp01(value);
        if (!_started)
        {
            _started = true;
            // The first value after a restart is shown at once rather than rolled up from a stale
            // picture.
            Shown = value;
        }
        else
        {
            Shown = Ease.Damp(Shown, value, easeRate, dt);
            // Without the snap, Damp only approaches the target and the shown value would never
            // land on it.
            if (Math.Abs(Shown - value) < Snap) Shown = value;
        }

        // Counted in cells rather than in value so that the flash fires when a cell breaks, which is what a
        // player is watching for, and not a fraction of a percent below it.
        var segment = (int)MathF.Ceiling(value * Math.Max(1, segments) - .001f);
        // The flash fires on becoming critical, or when a cell breaks while critical; a rising
        // value never fires it.
        if (critical && (!_critical || segment < _segment)) _flashAt = now;
        _critical = critical;
        _segment = segment;

        var flash = now - _flashAt;
        Alarm = !critical ? 0f
            : value < failAt ? .5f + (.5f * MathF.Cos(now * 22f))
            : flash >= 0f && flash < GaugeMath.FlashSeconds ? .5f + (.5f * MathF.Cos(flash * 20f)) : 0f;

        if (readoutMax <= 0f) return;

        // The displayed value rather than the target, so that the number counts along with the rollup
        // instead of running ahead of the bar and then standing still while the bar catches up.
        var number = (int)MathF.Ceiling(Shown * readoutMax - .001f);
        // The string is only rebuilt when the whole number changes, so a steady reading allocates
        // nothing.
        if (number == _number) return;

        _number = number;
        Readout = number.ToString(CultureInfo.InvariantCulture);
    }
}
