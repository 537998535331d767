using BepInEx.Configuration;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One widget's claim on the HUD pointer: held for as long as its own screen wants
/// the pointer free. Several widgets may hold it at once and share the one pointer.
/// </summary>
public sealed class PointerHold : IDisposable
{
    /// <summary>While true, the widget wants the pointer free.</summary>
    public bool Active { get; set; } = true;

    internal PointerHold(string owner) => Owner = owner;

    /// <summary>The id of the widget that holds the pointer.</summary>
    public string Owner { get; }

    public void Dispose()
    {
        // Cleared before release, so any copy still held reads as not wanting the pointer.
        Active = false;
        HudPointer.Release(this);
    }
}

/// <summary>
/// A widget's own switch for the pointer, driven by the Control keys through a
/// <see cref="TapOrHold"/>: only while enabled does it hold the pointer.
/// </summary>
public sealed class PointerToggle : IDisposable
{
    private readonly PointerHold _hold;
    private bool _enabled;
    private readonly TapOrHold _key = new();

    internal PointerToggle(PointerHold hold)
    {
        _hold = hold;
        // A toggle starts off; only the key or Set turns it on.
        _hold.Active = false;
    }

    /// <summary>The id of the widget that holds the pointer.</summary>
    public string Owner => _hold.Owner;

    /// <summary>
    /// Whether the key means anything right now. Setting it turns the pointer off until
    /// the key turns it on again.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            // Changing Enabled always turns the pointer off, even when setting it to the value it
            // already has.
            _key.Set(false);
            _hold.Active = false;
        }
    }

    /// <summary>True while the pointer should hold the cursor and answer as a pointer.</summary>
    public bool Using => _enabled && _key.On;

    /// <summary>
    /// Turns the pointer on or off from code instead of the key.
    /// </summary>
    public void Set(bool usingScreen)
    {
        _key.Set(usingScreen);
        _hold.Active = Using;
    }

    internal void Update(bool held, bool pressed, bool released, float now)
    {
        // While disabled the key state is frozen, and Using stays false because _enabled is false.
        if (_enabled)
        {
            _key.Update(held, pressed, released, now);
        }

        _hold.Active = Using;
    }

    public void Dispose()
    {
        _enabled = false;
        // Removed from the toggle list before the hold goes, so Update never feeds a toggle whose
        // hold is gone.
        HudPointer.Release(this);
        _hold.Dispose();
    }
}
