namespace ForgeUI;

// Keeps track of a single action and turns its key into the way the action is meant to work.
//
// Idle waits for the key; Deciding waits until it is clear whether the key is a Tap or a Hold;
// Active is an action that is on; Given is a press handed on to the game, whose release follows
// when the key is let go; First is the first press of a Double; Pending waits for a possible
// second press after a Tap; Swallow ignores the key until it is let go.  Time is carried around
// as a plain number of seconds.
internal struct KeyGesture
{
    internal bool Held;     // while the action is on
    internal bool Pressed;  // on the frame it turns on
    internal bool Released; // on the frame it turns off
    internal bool On;       // flips each time the action turns on

    // A key press and its release handed on to the game.
    internal bool GiveDown;
    internal bool GiveUp;
    private bool _giveUpNext;

    private enum Phase : byte { Idle, Deciding, Active, Given, First, Pending, Swallow }
    private Phase _phase;
    private bool _hasFirst;
    private float _downAt;

    internal void Step(bool down, KeyMode mode, float now, float seconds, float tapWait = 0f)
    {
        // How long the key is held for, or the length of a double press.
        var hold = seconds;
        // Remembers an action that turned off last frame, before the flags below are cleared for
        // this one.
        var letGo = Held && Released;
        Pressed = Released = GiveDown = GiveUp = false;
        // The release owed to the game comes one frame after its press, so the two never land on
        // the same frame.
        if (_giveUpNext)
        {
            _giveUpNext = false;
            GiveUp = true;
        }
        // An action that started and ended within the last frame is no longer held.
        if (letGo) Held = false;
        switch (_phase)
        {
            case Phase.Idle:
                if (down)
                {
                    if (mode == KeyMode.Press) { Start(); _phase = Phase.Active; }
                    else if (mode == KeyMode.Release) _phase = Phase.Deciding;
                    else if (mode == KeyMode.Double)
                    {
                        // A second press within seconds of the first fires; a later one starts a
                        // new first press.
                        if (_hasFirst && now - _downAt <= seconds) { _hasFirst = false; Start(); _phase = Phase.Active; }
                        else { _hasFirst = true; _downAt = now; _phase = Phase.First; }
                    }
                    else { _phase = Phase.Deciding; _downAt = now; }
                }
                break;
            case Phase.Deciding:
                if (mode == KeyMode.Release)
                {
                    // A Release does nothing while the key is down and fires once it comes up.
                    if (!down) { Instant(); _phase = Phase.Idle; }
                }
                else
                {
                    // The comparison uses >=, so with a 0.25 hold a key held exactly 0.25 seconds
                    // counts as held.
                    var heldLongEnough = now - _downAt >= hold;
                    if (!down)
                    {
                        // A Tap that a Double on the same key could still turn into a double press
                        // waits for the second press before it counts.
                        if (mode == KeyMode.Tap && !heldLongEnough && tapWait > 0f) _phase = Phase.Pending;   // wait for a second press
                        else if (mode == KeyMode.Tap && !heldLongEnough) Instant();                           // a quick tap fires the action
                        else { GiveDown = true; _giveUpNext = true; }                                  // the game gets the press back
                        if (_phase != Phase.Pending) _phase = Phase.Idle;
                    }
                    else if (heldLongEnough)
                    {
                        if (mode == KeyMode.Hold) { Start(); _phase = Phase.Active; }  // the action is on
                        else { GiveDown = true; _phase = Phase.Given; }                // held too long: the key goes to the game
                    }
                }
                break;
            case Phase.Active:
                if (!down) { Held = false; Released = true; _phase = Phase.Idle; }
                break;
            case Phase.Given:
                if (!down) { GiveUp = true; _phase = Phase.Idle; }
                break;
            case Phase.First:
                if (!down) _phase = Phase.Idle;     // key up; the second press has to follow in time
                break;
            case Phase.Pending:
                // The 0.3 wait is measured from the first press going down, not from its release.
                if (now - _downAt > tapWait)
                {
                    // No second press came: the Tap was this one after all.
                    Instant();
                    if (down) { _phase = Phase.Deciding; _downAt = now; }   // a key that is down again starts over
                    else _phase = Phase.Idle;
                }
                else if (down) _phase = Phase.Swallow;                       // a second press: the key is swallowed
                break;
            default: // Swallow
                if (!down) _phase = Phase.Idle;
                break;
        }
    }

    private void Start()
    {
        Pressed = Held = true;
        On = !On;
    }

    // A Tap: started and over with within the same frame.
    private void Instant()
    {
        Start();
        Released = true;
    }

    // Puts the key back to where it was, as if it had never been pressed.  The game is still
    // handed the release it is owed.
    internal void Drop()
    {
        // A press already handed to the game still gets its release, even after a reset.
        _giveUpNext = _phase == Phase.Given || _giveUpNext;
        _hasFirst = false;
        Held = Pressed = Released = GiveDown = GiveUp = false;
        _phase = Phase.Idle;
    }

    /// <summary>
    /// First is left out: a half-made Double is waiting rather than busy.
    /// </summary>
    internal bool Busy => _phase is not (Phase.Idle or Phase.First);
}
