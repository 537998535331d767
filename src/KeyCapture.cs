namespace ForgeUI;

// Reads the next key chord for the Keys screen.  The code is plain, so the rules of capture are
// checked without a running game.
//
// A key that is still down when a capture begins must be released before anything counts, so
// opening the editor while a modifier is held cannot bind that modifier by accident.  A binding
// is then the key with the modifiers held with it when it goes down (Escape cancels, Backspace
// or Delete without modifiers unbinds); or a modifier alone, provided it was the first modifier
// to go down and nothing else was pressed after it.
internal sealed class KeyCapture
{
    internal enum Result { Waiting, Bound, Cleared, Cancelled }

    internal bool Active { get; private set; }
    internal KeyChord Chord { get; private set; }

    private bool _armed;
    private bool _otherKey;
    private string? _modifier;

    internal void Begin()
    {
        Active = true;
        _armed = false;
        _otherKey = false;
        _modifier = null;
        Chord = KeyChord.None;
    }

    internal void Stop() => Active = false;

    // One frame.  anyHeld is whether any keyboard key is held as the frame begins; down is the
    // key that went down this frame, if any; modifierDown and modifierUp name a modifier that
    // did the same, using the external key names.  mods are the modifiers still held.
    internal Result Step(bool anyHeld, string? down, string? modifierDown, string? modifierUp, KeyMods mods)
    {
        if (!Active) return Result.Waiting;

        if (!_armed)
        {
            // Arms only on a frame where no key is held, so a key still down when capture began is
            // ignored.
            if (!anyHeld) _armed = true;
            return Result.Waiting;
        }

        if (down is not null)
        {
            // Any other key marks the modifier as used, so that modifier alone cannot bind on
            // release.
            _otherKey = true;
            if (down == "Escape") return Finish(Result.Cancelled, KeyChord.None);
            if (down is "Backspace" or "Delete" && mods == KeyMods.None)
                return Finish(Result.Cleared, KeyChord.None);
            return Finish(Result.Bound, new KeyChord(down, mods));
        }

        // Only the first modifier to go down counts; later ones do not replace it.
        if (modifierDown is not null && _modifier is null)
        {
            _modifier = modifierDown;
            _otherKey = false;
        }
        // A modifier binds alone only when it is released with nothing pressed after it.
        if (modifierUp is not null && modifierUp == _modifier && !_otherKey)
            return Finish(Result.Bound, new KeyChord(modifierUp, KeyMods.None));

        return Result.Waiting;
    }

    // Ends the capture with its result.
    private Result Finish(Result result, KeyChord chord)
    {
        Active = false;
        Chord = chord;
        return result;
    }
}
