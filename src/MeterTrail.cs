namespace ForgeUI;

/// <summary>A meter that falls leaves its old level on the glass for a beat and then walks down to
/// the new one.
///
/// Rises are shown at once; only falls hold and then ease down.</summary>
public struct MeterTrail
{
    /// <summary>How long the old level sits on the glass before the trail falls.</summary>
    public const float HoldSeconds = 0.35f;

    /// <summary>Rate of the fall once it starts.</summary>
    private const float CatchUp = 5f;

    /// <summary>The level being fallen to.</summary>
    private float _target;

    /// <summary>Counts down before the fall begins.</summary>
    private float _hold;

    /// <summary>Where the fall is, as a fraction of max.</summary>
    public float Trail { get; private set; }

    /// <summary>One frame on. <paramref name="target"/> is the level displayed this frame.</summary>
    public void Update(float target, float dt)
    {
        target = Ease.Clamp01(target);
        // Only a real drop restarts the hold. A target that keeps sliding down frame after frame
        // keeps resetting it, so the trail waits until the fall pauses.
        if (target < _target - 0.0001f) _hold = HoldSeconds;
        _target = target;

        // A rise, or a trail already caught up, snaps at once and cancels any pending hold.
        if (target >= Trail)
        {
            Trail = target;
            _hold = 0f;
            return;
        }
        if (_hold > 0f)
        {
            _hold -= dt;
            return;
        }
        Trail = Ease.Damp(Trail, target, CatchUp, dt);
        // Damping only approaches the target, so the last thousandth is snapped to end the fall.
        if (Trail - target < 0.001f) Trail = target;
    }

    public void Reset(float value)
    {
        // Use this after a jump that should not leave a trail, such as a respawn or a scene load.
        _target = Trail = Ease.Clamp01(value);
        _hold = 0f;
    }
}
