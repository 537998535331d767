using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UI;
using UnityEngine;

namespace ForgeUI;

/// <summary>Objective-timer and center-message writers.</summary>
public sealed class ScreenTimer
{
    /// <summary>Returns whether the timer is uniquely lent to this writer.</summary>
    public bool Holding => _held is not null;
    /// <summary>
    /// Null when nothing is lent; otherwise records the exact text and timer counters last written,
    /// so a later native change can be detected.
    /// </summary>
    private Borrow? _held;

    /// <summary>Verifies that the exact timer layer and stock main timer are visible.</summary>
    /// <remarks>Owner identity is supplied by the caller.</remarks>
    public ScreenTextRefusal Check(bool owned)
    {
        PlayerGuiLayer? layer = GuiManager.Current?.m_playerLayer;
        PUI_ObjectiveTimer? timer = layer?.m_objectiveTimer;
        if (timer == null) return ScreenTextRefusal.NoLayer;
        // A timer already shown on the main screen is never taken; a visible timer is taken only
        // when the caller says it is already the owner.
        if (layer!.TimerOnMainScreenVisible || timer.Visible && !owned) return ScreenTextRefusal.Busy;
        return ScreenTextRefusal.None;
    }

    /// <summary>Clears a held generation after the native timer state has moved away.</summary>
    public bool Reconcile()
    {
        Borrow? held = _held;
        if (held is null) return false;
        // A generation that still matches is kept; only a mismatch drops it, and true tells the
        // caller ownership was lost.
        if (held.Matches(GuiManager.Current?.m_playerLayer)) return false;
        _held = null;
        return true;
    }

    /// <summary>Borrows the objective timer and writes the title and body.</summary>
    public ScreenTextRefusal Show(string title, string body, Color? color)
    {
        PUI_ObjectiveTimer? timer = GuiManager.Current?.m_playerLayer?.m_objectiveTimer;
        if (timer == null) return ScreenTextRefusal.NoLayer;
        // Without a body text a colour cannot be applied, so a coloured request reports that
        // separately from a missing layer.
        if (timer.m_timerText == null)
            return color.HasValue ? ScreenTextRefusal.ColorUnsupported : ScreenTextRefusal.NoLayer;
        // The original title and body are kept from the first show on this timer instance only, so
        // repeated shows before Hide still restore the stock text.
        if (_held?.Timer != timer) _held = new Borrow(timer);
        timer.SetTimerActive(true);
        timer.UpdateTimerTitle(title);
        timer.SetTimerTextEnabled(true);
        ScreenTextWrite.Set(timer.m_timerText, body, color);
        // Capture runs after the native calls so the stored counters and strings are the values
        // Matches will compare against.
        _held.Capture(title, body);
        return ScreenTextRefusal.None;
    }

    /// <summary>Whether the current generation still owns the timer text.</summary>
    public bool Retext(string title, string body)
    {
        // Reconcile runs first so text is never written over a timer the game has since reclaimed
        // or retitled.
        if (Reconcile() || _held is not { } held) return false;
        held.Timer.UpdateTimerTitle(title);
        ScreenTextWrite.Set(held.Timer.m_timerText!, body, null);
        held.Capture(title, body);
        return true;
    }

    /// <summary>Restores stock state only if the borrowed generation still owns it.</summary>
    public void Hide()
    {
        Borrow? held = _held;
        if (held is null) return;
        // Cleared before any native call so a failing restore cannot leave a stale generation
        // behind.
        _held = null;
        PlayerGuiLayer? layer = GuiManager.Current?.m_playerLayer;
        // Text is restored only while this writer still owns it; otherwise the timer is
        // deactivated only when nothing else shows or reuses it.
        if (held.Matches(layer)) held.RestoreText();
        else if (held.Timer.WasCollected || layer is null || layer.m_objectiveTimer != held.Timer ||
                 layer.TimerOnMainScreenVisible || held.Timer.Visible)
            return;
        held.Timer.SetTimerActive(false);
    }

    /// <summary>Reads only the generation still owned by this writer.</summary>
    public string? ReadTitle()
    {
        Borrow? held = _held;
        if (held is null || !held.Matches(GuiManager.Current?.m_playerLayer)) return null;
        // Returns null rather than stock text once the game has changed the timer.
        return held.Timer.m_titleText.text;
    }

    private sealed class Borrow(PUI_ObjectiveTimer timer)
    {
        internal readonly PUI_ObjectiveTimer Timer = timer;
        private readonly string _originalTitle = timer.m_titleText?.text ?? "";
        private readonly string _originalBody = timer.m_timerText?.text ?? "";
        private string _title = "";
        private string _body = "";
        private float _lastTimer = timer.m_lastSetTimer;
        private int _seconds = timer.m_secondsCounter;

        internal void Capture(string title, string body)
        {
            _title = title;
            _body = body;
            _lastTimer = Timer.m_lastSetTimer;
            _seconds = Timer.m_secondsCounter;
        }

        /// <summary>
        /// Ownership holds only while the layer, timer instance, counters and both strings all
        /// equal what this writer last wrote; any native tick or text change ends it.
        /// </summary>
        internal bool Matches(PlayerGuiLayer? layer) => layer is not null && Timer != null && !Timer.WasCollected &&
            layer.m_objectiveTimer == Timer && !layer.TimerOnMainScreenVisible &&
            Timer.m_lastSetTimer == _lastTimer && Timer.m_secondsCounter == _seconds &&
            Timer.m_titleText != null && !Timer.m_titleText.WasCollected &&
            Timer.m_timerText != null && !Timer.m_timerText.WasCollected &&
            string.Equals(Timer.m_titleText.text, _title, System.StringComparison.Ordinal) &&
            string.Equals(Timer.m_timerText.text, _body, System.StringComparison.Ordinal);

        internal void RestoreText()
        {
            // Checked again here because the caller's layer read may be stale by the time restore
            // runs.
            if (!Matches(GuiManager.Current?.m_playerLayer)) return;
            Timer.UpdateTimerTitle(_originalTitle);
            Timer.m_timerText.SetText(_originalBody);
        }
    }
}

/// <summary>Ownership-tracked progress message and native progress bar.</summary>
public sealed class ScreenProgress
{
    /// <summary>Returns whether the progress text is uniquely lent to this writer.</summary>
    public bool Holding => _held;
    private bool _held;

    /// <summary>Verifies that the stock progress message is free or already owned.</summary>
    public ScreenTextRefusal Check(bool owned)
    {
        InteractionGuiLayer? layer = GuiManager.InteractionLayer;
        if (layer is null || layer.WasCollected) return ScreenTextRefusal.NoLayer;
        // Once the game hides the message, ownership is dropped, so the next check treats it as
        // free.
        if (_held && !layer.MessageVisible) _held = false;
        // A message or bar shown by someone else makes the surface busy unless the caller already
        // owns it.
        return owned || !layer.MessageVisible && !layer.MessageTimerVisible
            ? ScreenTextRefusal.None
            : ScreenTextRefusal.Busy;
    }

    /// <summary>Shows the progress message and bar and takes ownership of them.</summary>
    public ScreenTextRefusal Show(string text, float fraction)
    {
        InteractionGuiLayer? layer = GuiManager.InteractionLayer;
        if (layer is null || layer.WasCollected) return ScreenTextRefusal.NoLayer;
        layer.SetMessage(text);
        layer.MessageVisible = true;
        layer.SetMessageTimer(Mathf.Clamp01(fraction));
        layer.MessageTimerVisible = true;
        _held = true;
        return ScreenTextRefusal.None;
    }

    /// <summary>Hides the stock progress message and bar if this writer holds them.</summary>
    public void Hide()
    {
        // Without ownership this never hides a message the game itself is showing.
        if (!_held) return;
        _held = false;
        InteractionGuiLayer? layer = GuiManager.InteractionLayer;
        if (layer is null || layer.WasCollected) return;
        layer.MessageTimerVisible = false;
        layer.MessageVisible = false;
    }
}
