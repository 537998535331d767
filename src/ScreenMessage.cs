namespace ForgeUI;

/// <summary>
/// A message shown in the screen's bottom message box, the widget the game's Warden messages use.
/// </summary>
public sealed class ScreenMessage
{
    /// <summary>A default display duration, in seconds.</summary>
    public const float DefaultSeconds = 6.0f;

    private readonly nint _widget;
    private readonly nint _disableCoroutine;
    private string _text;

    private ScreenMessage(string text, nint widget, nint disableCoroutine) { _text = text; _widget = widget; _disableCoroutine = disableCoroutine; }

    /// <summary>
    /// The text this message last put in the box.
    /// </summary>
    public string Text => _text;

    /// <summary>Show <paramref name="text"/> in the screen's bottom message box (<see cref="PUI_WardenIntel"/>), for <paramref name="seconds"/> when given; returns the shown message, or null when it could not be found on screen.</summary>
    public static ScreenMessage Show(string text, float? seconds)
    {
        // The event carries no action of its own; only its intel text is put in the box, and its
        // duration is set only when the caller gives one.
        var data = new GameData.WardenObjectiveEventData { Type = GameData.eWardenObjectiveEventType.None, Condition = new GameData.WorldEventConditionPair { ConditionIndex = -1 }, WardenIntel = GameText.Localized(text) };
        if (seconds is { } duration) { data.Duration = duration; }

        WorldEventManager.ExecuteEvent(data);
        // This is null when, right after the event runs, the box is hidden or shows anything other
        // than exactly this text.
        return Capture(text);
    }

    /// <summary>Whether the game's <see cref="WorldEventManager"/> exists yet.</summary>
    public static bool Available { get => WorldEventManager.Current is not null; }

    /// <summary>The message now in the box when the box is visible and shows exactly <paramref name="text"/>; otherwise null.</summary>
    private static ScreenMessage Capture(string text)
    {
        var intel = GuiManager.Current?.m_playerLayer?.m_wardenIntel;
        var node = intel?.m_intelText;
        var coroutine = intel?.m_disableCoroutine;
        // The widget and disable coroutine pointers identify this particular showing. A later
        // message starts a new coroutine, so that message no longer matches this one.
        return intel == null || intel.WasCollected || !intel.IsVisible || node == null || node.WasCollected || node.text != text || coroutine == null || coroutine.WasCollected ? null : new ScreenMessage(text, intel.Pointer, coroutine.Pointer);
    }

    /// <summary>The text in the box, or null when the box no longer holds this message.</summary>
    public string ReadText() => Widget(out _, out var node) ? node.text : null;

    /// <summary>Put <paramref name="text"/> in the box when it still holds this message with the text this message last set; false otherwise.</summary>
    public bool TrySetText(string text)
    {
        // The box must still show the text this message last set. If something else changed it, it
        // is left alone and false is returned.
        if (!Widget(out var intel, out var node) || node.text != _text) { return false; }

        // Setting the same text again is skipped, so the widget is left untouched.
        if (text != _text)
        {
            intel.SetIntelText(text);
        }

        _text = text;
        return true;
    }

    /// <summary>Whether the box is still the visible widget this message was shown in, with the same disable coroutine; gives the widget and its label.</summary>
    private bool Widget(out PUI_WardenIntel widget, out TMPro.TextMeshPro label)
    {
        widget = GuiManager.Current?.m_playerLayer?.m_wardenIntel;
        label = widget?.m_intelText;
        var coroutine = widget?.m_disableCoroutine;
        // Each WasCollected check comes before the pointer it guards is read. Both the widget and
        // its coroutine must match for the box to count as this message.
        return widget != null && !widget.WasCollected && widget.Pointer == _widget && widget.IsVisible && label != null && !label.WasCollected && coroutine != null && !coroutine.WasCollected && coroutine.Pointer == _disableCoroutine;
    }
}
