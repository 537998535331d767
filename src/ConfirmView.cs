using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The corner panel that shows the waiting question with its title, wrapped body and the two answer
/// keys.
/// </summary>
internal sealed class ConfirmView : HudWidget
{
    private const float Width = 520f;
    private const float TitlePx = 20f;
    private const float BodyPx = 15f;
    private const float KeyPx = 14f;
    private const float Line = 21f;
    private const float Pad = 18f;

    private readonly List<string> _lines = new();
    private HudCanvas _canvas;

    /// <summary>
    /// Start at -1 so the first drawn frame always fills the cached title, lines and keys.
    /// </summary>
    private int _version = -1;
    private string _language = "";
    private string _title = "";
    private string _keys = "";
    private int _keyVersion = -1;
    /// <summary>
    /// Starts well in the past so Drawn is false before anything is drawn.
    /// </summary>
    private static int _drawnFrame = -10;

    /// <summary>Whether the question was drawn on the screen this frame or the one before.</summary>
    internal static bool Drawn => Time.frameCount - _drawnFrame <= 1;

    internal override void Build(HudElement hud) => _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null) return;

        var queue = ConfirmDialogs.Queue;
        // While hidden, an empty Begin and End pair still runs, so whatever the canvas drew last
        // is cleared.
        if (!queue.Showing || HudFocus.Away || !ConfirmDialogs.InLevel)
        {
            if (_canvas.Begin()) _canvas.End();
            return;
        }
        if (!_canvas.Begin()) return;

        var u = _canvas.Unit;
        var question = queue.Current;
        // The text is rewrapped only when the question, the language or the key bindings change,
        // not every frame.
        if (_version != queue.Version || _language != UIKit.Language || _keyVersion != KeyAction.Version)
        {
            _version = queue.Version;
            _language = UIKit.Language;
            _keyVersion = KeyAction.Version;
            _title = question.TitleText;
            // At most 6 lines, 484 px wide: the 520 px width less 18 px padding on each side.
            TextWrap.Lines(question.BodyText, BodyPx, 484f, 6, _lines);
            _keys = $"[{ConfirmDialogs.YesKey}] {question.YesText}      [{ConfirmDialogs.NoKey}] {question.NoText}";
        }

        // Height in units: 65 for title and margins, one line per body line, 12 of gap and one
        // line for the keys; 3 body lines give 65 + 63 + 12 + 21 = 161.
        var height = (65f + _lines.Count * Line + 12f + Line) * u;
        var width = Width * u;
        // The panel's centre sits 40 units below the canvas centre, so top - height / 2 is that
        // centre.
        var top = -40f * u + height / 2f;

        _canvas.Plate(0f, top - height / 2f, width, height, 10f * u, UIKitColors.Faded(UIKitColors.Plate, 0.88f));
        _canvas.Frame(0f, top - height / 2f, width, height, 10f * u, UIKitColors.Faded(UIKitColors.Cockpit, 0.5f));
        _canvas.Rect(-width / 2f + 3f * u, top - height / 2f, 2f * u, height - TitlePx * u, UIKitColors.Accent);

        var left = -width / 2f + Pad * u;
        var y = top - 28.5f * u;
        _canvas.Text(_title, left, y, TitlePx, UIKitColors.Bright, HudAlign.Left, true);
        y -= 29f * u;
        for (var index = 0; index < _lines.Count; index++)
        {
            _canvas.Text(_lines[index], left, y, BodyPx, UIKitColors.Faded(UIKitColors.Cockpit, 0.85f), HudAlign.Left, false);
            y -= Line * u;
        }

        y -= 12f * u;
        _canvas.Rect(0f, y + 15.75f * u, width - 36f * u, u, UIKitColors.Faded(UIKitColors.Cockpit, 0.2f));
        _canvas.Text(_keys, width / 2f - Pad * u, y, KeyPx, UIKitColors.Accent, HudAlign.Right, true);

        _canvas.End();
        // Recorded only after a full draw, so Drawn stays false on frames that returned early.
        _drawnFrame = Time.frameCount;
    }
}

/// <summary>The question on a window instead of the corner: a fixed-size window in the menu with the title,
/// the body text and a Confirm and a Cancel button.</summary>
internal static class ConfirmWindow
{
    private static readonly Vector2 Size = new(760f, 300f);
    private static readonly Color Plate = new(0.05f, 0.06f, 0.07f, 1f);

    private static MenuBarPage _page;
    private static CellMenu.CM_MenuBar _bar;
    private static int _version = -1;
    private static bool _closing;

    /// <summary>
    /// True only while a page exists and reports itself open.
    /// </summary>
    internal static bool Open => _page != null && _page.IsOpen;

    /// <summary>Keeps the window matched to the undecided question, by the number only, so an answer already
    /// sent closes it even if the engine has not closed the screen yet.</summary>
    internal static void Follow()
    {
        var queue = ConfirmDialogs.Queue;
        // Nothing to do while the page shows the current question number and its bar is still
        // alive and active; any other case rebuilds.
        if (_page != null && _version == queue.Version && _bar != null && !_bar.WasCollected && _bar.gameObject.activeInHierarchy)
            return;

        // Any old page goes first, so no window is left for a question already answered.
        Close();

        var bar = MenuBar.ActiveBar();
        if (bar == null) return;

        try { Build(bar, queue.Current); }
        catch (Exception error)
        {
            // A half-built page is torn down; the version stays -1, so the next Follow tries
            // again.
            Close();
            Plugin.Error("ui-confirmation-window-could-not-be-opened",
                $"The confirmation window could not be opened (the question waits): {error}");
            return;
        }
        _version = queue.Version;
    }

    private static void Build(CellMenu.CM_MenuBar bar, ConfirmQuestion question)
    {
        _bar = bar;
        var window = MenuBar.CreateWindow(bar, RichText.Plain(question.TitleText), Size, out var content, out var inner);
        _page = new MenuBarPage("ForgeUI/Confirm", question.Mod.Texts, window, content, inner, Cancelled, null)
        { Bar = bar };

        _page.AddRect(-24f, 24f, inner.x + 48f, inner.y + 48f, Plate);
        var body = question.BodyText;
        if (body.Length > 0) _page.AddText(UIText.Plain(body));

        // Cancel is placed first at the right edge, and its width sets where Confirm goes, 40
        // units further left.
        var no = AddButton(question.NoText, inner.x - 20f, -inner.y + 10f, ConfirmAnswer.Cancel);
        AddButton(question.YesText, inner.x - 20f - no - 40f, -inner.y + 10f, ConfirmAnswer.Confirm);
        _page.Show();
        _page.Raise(20);
    }

    /// <summary>Places a button with its right edge at the given x and returns its width.</summary>
    private static float AddButton(string text, float right, float bottom, ConfirmAnswer answer)
    {
        var button = _page.AddButton(UIText.Plain(RichText.Plain(text)), 0f, 0f, () => Answer(answer), 320f);
        var width = button.GetSize().x;
        button.transform.localPosition = new Vector3(right - width, bottom + 30f, 0f);
        return width;
    }

    private static void Answer(ConfirmAnswer answer)
    {
        // The page closes before the answer goes in, so Close's guard keeps the page's cancel
        // callback from answering twice.
        Close();
        ConfirmDialogs.Queue.Answer(answer);
    }

    private static void Cancelled()
    {
        // Destroying the page can call this back; during Close it must not send a second Cancel.
        if (_closing) return;
        Close();
        ConfirmDialogs.Queue.Answer(ConfirmAnswer.Cancel);
    }

    /// <summary>A press outside the popups of <paramref name="bar"/> hid them: the window on that bar goes with them, and
    /// its page's closing cancels the question as the cross does.</summary>
    internal static void BarHidPopups(CellMenu.CM_MenuBar bar)
    {
        // Matched on the pointer, since the event may carry a new wrapping of the same bar.
        if (_page == null || bar.Pointer != _bar.Pointer) return;
        _page.Close();
    }

    /// <summary>Closes the window and leaves the question waiting.</summary>
    internal static void Close()
    {
        if (_page == null) return;
        // Raised for the whole Destroy so the Cancelled callback it may fire is ignored; the
        // finally always lowers it.
        _closing = true;
        try { _page?.Destroy(); }
        catch (Exception error)
        {
            Plugin.Error("ui-closing-confirmation-window-failed",
                "Closing the confirmation window failed: " + error);
        }
        finally
        {
            _page = null;
            _bar = null;
            _version = -1;
            _closing = false;
        }
    }
}
