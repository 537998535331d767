/*
 * Drives one gauge from three kinds of input that share a single run and stop state. Fraction,
 * Cooldown and Hold each set Mode, then either Run a fill or Stop the gauge. Stop marks a
 * completed run as done and stamps its time. Settle then keeps the gauge full and visible while
 * ProgressBar.Visible accepts its DoneAge, and hides it otherwise. Sweep, PieStep and Text are all
 * derived from Fill, Mode and the running flag.
 */
namespace ForgeUI;

/// <summary>
/// One progress gauge for a fraction, a cooldown or a held input.
/// </summary>
public sealed class ProgressGauge
{
    private readonly HoldTimer _hold = new(1f, 0.25f);

    /// <summary>
    /// _last keeps the raw fill of the latest run, before clamping, so Fraction can judge
    /// completion after its input leaves range; _doneAt is when the latest completed run stopped.
    /// </summary>
    private float _last, _doneAt;
    private bool _running, _done;

    public ProgressMode Mode { get; private set; }
    public float Fill { get; private set; }
    public bool Running => _running;
    public bool Visible { get; private set; }
    public float Seconds { get; private set; } = -1f;   // < 0 means no count-down

    public float HoldSeconds
    {
        get => _hold.Seconds;
        set => _hold.Seconds = Math.Max(0.01f, value);
    }

    public float Held => Mode == ProgressMode.Hold ? _hold.Progress : 0f;

    public float DoneAge { get; private set; } = -1f;

    /// <summary>
    /// Fraction sweeps what is done, while Cooldown and Hold sweep the remainder, so a cooldown at
    /// Fill 0.25 sweeps 0.75.
    /// </summary>
    public float Sweep => _running ? (Mode == ProgressMode.Fraction ? Fill : 1f - Fill) : 0f;

    public int PieStep => CooldownMath.PieStep(Sweep);

    /// <summary>
    /// Percent is floored, so a fill of 0.999 reads as 99.
    /// </summary>
    public string Text => !_running ? ""
        : Mode == ProgressMode.Cooldown ? NumberText.Left(Seconds)
        : NumberText.Percent((int)MathF.Floor(Fill * 100f));

    public void Fraction(float fraction, float now)
    {
        Mode = ProgressMode.Fraction;
        Seconds = -1f;
        if (fraction is >= 0f and < 1f)
        {
            Run(fraction);
            return;
        }
        // An out-of-range value ends the run. It counts as complete at 1 or more, or when the last
        // fill was at least 0.9, so a jump from 0.95 to -1 still shows the done fade.
        Stop(fraction >= 1f || _last >= 0.9f, now);
    }

    public void Cooldown(float remaining, float total, float now)
    {
        Mode = ProgressMode.Cooldown;
        if (remaining > 0f)
        {
            Run(1f - CooldownMath.Remaining01(remaining, total));
            Seconds = remaining;
            return;
        }
        Seconds = -1f;
        Stop(complete: true, now);
    }

    public bool Hold(bool down, float dt, float now)
    {
        Mode = ProgressMode.Hold;
        Seconds = -1f;
        var full = _hold.Update(down, dt);
        var progress = _hold.Progress;
        if (full)
        {
            // Run comes first so that Stop finds a running gauge and records the completion.
            Run(1f);
            Stop(complete: true, now);
            return true;
        }
        if (progress > 0f && !_hold.Completed)
        {
            Run(progress);
        }
        else if (_running)
        {
            // Released before full, the gauge hides instead of fading out as done.
            Stop(complete: false, now);
        }
        else
        {
            // Not running, so a finished gauge just keeps ageing its fade.
            Settle(now);
        }
        return false;
    }

    public void Reset()
    {
        _hold.Reset();
        _running = _done = false;
        _last = 0f;
        Fill = 0f;
        Seconds = -1f;
        DoneAge = -1f;
        Visible = false;
    }

    private void Run(float fill)
    {
        _running = true;
        _done = false;
        _last = fill;
        Fill = Ease.Clamp01(fill);
        DoneAge = -1f;
        Visible = true;
    }

    private void Stop(bool complete, float now)
    {
        if (_running)
        {
            _running = false;
            _done = complete;
            if (complete) _doneAt = now;
        }
        Settle(now);
    }

    // Hold and fade the full gauge where completion is the level, hide it where the run was
    // abandoned.
    private void Settle(float now)
    {
        if (_done)
        {
            Fill = 1f;
            DoneAge = now - _doneAt;
            Visible = ProgressBar.Visible(DoneAge);
            // Clearing _done once the fade is over sends later Settle calls to the hidden branch.
            if (!Visible) _done = false;
            return;
        }
        Visible = false;
        Fill = 0f;
        DoneAge = -1f;
    }
}
