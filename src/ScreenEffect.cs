using UnityEngine;


namespace ForgeUI;


/// <summary>
/// A pushed screen effect, and the token that takes it back.
/// </summary>
public readonly struct ScreenEffect
{
    internal readonly int Slot;
    internal readonly int Generation;

    internal ScreenEffect(int slot, int generation)
    {
        Slot = slot;
        // Stored one above the book's generation so that a default token, with zero, is never
        // active and never reaches the stack.
        Generation = generation + 1;
    }

    /// <summary>True while the pushed effect is still live.</summary>
    public bool Active => Generation > 0 && ScreenStack.Live(this);

    /// <summary>Take it back, fading out over whatever fade out it was pushed with.</summary>
    public void Withdraw()
    {
        // A default token, as returned on refusal, does nothing here.
        if (Generation > 0) ScreenStack.Withdraw(this);
    }

    /// <summary>
    /// Change strength and colour while it shows, keeping its fades and hold. False on a
    /// token that was never pushed.
    /// </summary>
    public bool Set(float strength, Color colour)
    {
        return Generation > 0 && ScreenStack.Set(this, strength, colour);
    }
}
