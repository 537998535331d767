namespace ForgeUI;

// Hold or tap a key for anything that is a press-or-hold decision.
//
// A tap toggles, a hold is on while held.
//
// Update feeds it the frame's raw edges and reads back one bool.
public sealed class TapOrHold
{
    public float TapSeconds { get; set; } = 0.25f;

    // The answer right now
    public bool On { get; private set; }

    private bool _latched;
    private float _downAt = -1f;

    // The level this frame reports, in a form a gate reads once instead of
    // rebuilding it from the edge it caught.
    public bool Update(bool held, bool pressed, bool released, float now)
    {
        // A press and a release in the same frame count as a tap, because the clock is set before
        // the release is measured.
        if (pressed) _downAt = now;

        if (released)
        {
            // No press clock (a hand-off from someone else's key) is not a
            // tap: measuring from a stale _downAt treats the moment of
            // release as an instant press and latches a toggle on the way
            // out the door.
            if (_downAt >= 0f && now - _downAt < TapSeconds) _latched = !_latched;
            _downAt = -1f;
        }

        return On = held || _latched;
    }

    // Someone else owns the key this frame: the bind's level decides, and a
    // latched tap cannot survive the drop (the key has come back up)
    public void Set(bool on)
    {
        _latched = on;
        _downAt = -1f;
        On = on;
    }
}
