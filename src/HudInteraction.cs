/*
 * draws the interaction block: the action prompt with its key box and progress, then the game's
 * message with its progress bar and scan pips, then pickup lines, each row stepping downward from
 * a start height. Tick reformats cached rich-text strings only when the game's interaction version
 * or an emphasis colour changes, then picks the start height and calls Stack. When Above is set,
 * Stack runs twice: first a measuring pass with draw false, whose result lifts the block, then the
 * drawing pass. GameHeight supplies the game's own prompt and message heights, cached per
 * fingerprint.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using GameData;
using UnityEngine;

namespace ForgeUI;

public sealed class HudInteraction : HudWidget
{
    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    public Color TextColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.92f);
    public Color KeyColour { get; set; } = UIKitColors.Bright;
    public Color RingColour { get; set; } = UIKitColors.Orange;
    public Color DisabledColour { get; set; } = UIKitColors.Amber;
    public Color ScanColour { get; set; } = UIKitColors.Cockpit;
    public Color AlarmColour { get; set; } = UIKitColors.Red;
    // colour of the text the game itself emphasises with a tag
    public Color HighlightColour { get; set; } = UIKitColors.Orange;
    public float TextPx { get; set; } = 19.0f;
    /// <summary>
    /// distance from screen centre in units. The block starts this far below centre, or with Above
    /// its lowest row ends this far above it.
    /// </summary>
    public float Offset { get; set; } = 128.0f;
    public bool ShowPickups { get; set; } = true;

    HudCanvas? _canvas;
    int _version = -1;
    string _text = "", _key = "", _message = "", _extra = "";
    Color _highlight, _warning;
    float _gameHeight, _messageHeight;
    /// <summary>
    /// NaN lets the message section follow the prompt rows. A number moves the section to the
    /// game's message height.
    /// </summary>
    float _messageStart = float.NaN;
    /// <summary>
    /// fingerprints of the last height measurements; 0 means none has been taken.
    /// </summary>
    long _gameKey, _messageKey;

    internal HudInteraction() { }

    // holds the interaction block as a whole above the screen centre
    public bool Above { get; set; }
    /// <summary>
    /// pins the prompt row to the game's own prompt height whenever GameHeight supplies one, ahead
    /// of Above.
    /// </summary>
    public bool AtGamePrompt { get; set; }
    public bool AtGameMessage { get; set; }
    public bool KeyBox { get; set; }
    public InteractionProgress ProgressStyle { get; set; }
    public Sprite? LeadIcon { get; set; }

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20);
        _version = -1;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas is null || !_canvas.Begin()) return;
        float u = _canvas.Unit;
        GameInteraction game = UIKit.Interaction;
        Color highlight = HighlightColour, warning = AlarmColour;
        if (game.Version != _version || highlight != _highlight || warning != _warning)
        {
            _version = game.Version;
            _highlight = highlight; _warning = warning;
            string toned = ColorUtility.ToHtmlStringRGB(highlight), warn = ColorUtility.ToHtmlStringRGB(warning);
            _text = RichText.Toned(game.Text, toned, warn);
            // the key loses its tags and its outer brackets and spaces, so "[E]" shows as E.
            _key = RichText.Plain(RichText.StripTags(game.Key)).Trim('[', ']', ' ');
            _message = game.MessageVisible ? RichText.Toned(game.Message.Trim(), toned, warn) : "";
            _extra = RichText.Toned(game.AdditionalText, toned, warn);
        }
        float y = -Offset * u;
        // Above example at Offset 128 and unit 1: a lone prompt row measures 0, so it sits at 128.
        // With an extra line the pass returns -32, so the prompt starts at 160 and the extra line
        // lands at 128. This pass reads _messageStart from the previous tick, because
        // _messageStart is set only afterwards.
        if (AtGamePrompt && GameHeight(hud, false, out float promptY)) y = promptY; else if (Above) y = Offset * u - Stack(_canvas, false, u, 0.0f, game);
        _messageStart = AtGameMessage && GameHeight(hud, true, out float messageY) ? messageY : float.NaN;
        Stack(_canvas, true, u, y, game);
        _canvas.End();
    }

    /// <summary>
    /// reports whether a height exists for the game's prompt or message, as a y in the hud root's
    /// local space. The conversion runs only when the fingerprint of prompt object, hud root and
    /// hud half height changes. A prompt that moves under the same fingerprint keeps its cached
    /// height.
    /// </summary>
    bool GameHeight(HudElement hud, bool message, out float height)
    {
        height = message ? _messageHeight : _gameHeight;
        var layer = GuiManager.InteractionLayer;
        PUI_InteractionPrompt? prompt = layer is null || layer.WasCollected ? null : (message ? layer.m_message : layer.m_interactPrompt);
        Transform root = hud.Root;
        long key = message ? _messageKey : _gameKey;
        // with the game's prompt or the hud root gone, the cached height still counts if one was
        // ever measured.
        if (prompt == null || prompt.WasCollected || root == null) return key != 0L;
        long fingerprint = prompt.Pointer.ToInt64() ^ (long)root.GetInstanceID() << 20 ^ (long)(hud.HalfHeight * 100.0f);
        if (fingerprint != key)
        {
            height = root.InverseTransformPoint(prompt.transform.position).y;
            if (message) { _messageKey = fingerprint; _messageHeight = height; }
            else { _gameKey = fingerprint; _gameHeight = height; }
        }
        return true;
    }

    /// <summary>
    /// lays rows out downward from y. With draw false, target is null, so every ?. draw call is
    /// skipped and only widths are measured. Returns the y of the last row placed, or y itself when
    /// nothing shows.
    /// </summary>
    float Stack(HudCanvas canvas, bool draw, float u, float y, GameInteraction game)
    {
        HudCanvas? target = draw ? canvas : null;
        float last = y, detailSize = TextPx - 4.0f;
        if (game.Visible && (_text.Length > 0 || _key.Length > 0))
        {
            Color tone = game.Usable ? TextColour : DisabledColour;
            float boxHeight = 28.0f * u;
            // the box is at least 30 units wide; otherwise it fits the key text plus 7 units of
            // padding on each side.
            float box = _key.Length > 0 ? Math.Max(30.0f * u, canvas.TextWidth(_key, TextPx - 2.0f, true) + 14.0f * u) : 0.0f;
            float action = canvas.TextWidth(_text, TextPx, false);
            float iconSpace = LeadIcon == null ? 0.0f : 30.0f * u;
            // centres icon, key box, 10-unit gap and action text as one row. For example, at unit
            // 1 with box 30, action 100 and no icon: width 140, left -70, box centre -55, text
            // from -30.
            float left = -(iconSpace + box + (box > 0.0f && action > 0.0f ? 10.0f * u : 0.0f) + action) / 2.0f;
            if (LeadIcon != null) { target?.Icon(LeadIcon, left + 12.0f * u, y, 24.0f * u, 24.0f * u, tone); left += iconSpace; }
            if (box > 0.0f)
            {
                Color frame = game.Usable ? UIKitColors.Faded(UIKitColors.Cockpit, 0.62f) : DisabledColour;
                float cx = left + box / 2.0f;
                if (KeyBox) target?.Frame(cx, y, box, boxHeight, 8.0f * u, frame);
                else { target?.Rect(cx, y + boxHeight / 2.0f - 0.5f * u, box, u, frame); target?.Rect(cx, y - boxHeight / 2.0f + 0.5f * u, box, u, frame); target?.Rect(left + 0.5f * u, y, u, boxHeight, frame); target?.Rect(left + box - 0.5f * u, y, u, boxHeight, frame); }
                target?.Text(_key, cx, y, TextPx - 2.0f, game.Usable ? KeyColour : DisabledColour, HudAlign.Centre, true);
                left += box + 10.0f * u;
            }
            if (action > 0.0f) target?.Text(_text, left, y, TextPx, tone, HudAlign.Left, false);
            last = y;
            float progress = game.Progress;
            if (progress >= 0.0f)
            {
                float value = Ease.Clamp01(progress);
                if (ProgressStyle == InteractionProgress.Underline && action > 0.0f)
                {
                    float underlineY = y - TextPx * 0.62f * u;
                    target?.Rect(left + action / 2.0f, underlineY, action, 2.0f * u, UIKitColors.Faded(RingColour, 0.2f));
                    if (value > 0.0f) target?.Rect(left + action * value / 2.0f, underlineY, action * value, 2.0f * u, RingColour);
                }
                else
                {
                    float bar = 160.0f * u, barY = y - 22.0f * u;
                    target?.Rect(0.0f, barY, bar, 3.0f * u, UIKitColors.Shade);
                    if (value > 0.0f) target?.Rect(-bar / 2.0f + bar * value / 2.0f, barY, bar * value, 3.0f * u, RingColour);
                }
            }
            y -= 32.0f * u;
            if (_extra.Length > 0)
            {
                target?.Text(_extra, 0.0f, y, detailSize, UIKitColors.Faded(tone, 0.7f), HudAlign.Centre, false);
                last = y; y -= (detailSize + 8.0f) * u;
            }
        }
        if (game.MessageVisible && (_message.Length > 0 || game.MessageProgress >= 0.0f))
        {
            if (!float.IsNaN(_messageStart)) y = _messageStart;
            Color colour = game.MessageStyle switch
            {
                InteractionStyle.Scan => ScanColour,
                InteractionStyle.ScanAlarm => AlarmColour,
                InteractionStyle.Warning => DisabledColour,
                _ => TextColour,
            };
            if (_message.Length > 0)
            {
                target?.Text(_message, 0.0f, y, TextPx - 2.0f, colour, HudAlign.Centre, false);
                last = y; y -= (TextPx + 2.0f) * u;
            }
            float full = 240.0f * u;
            if (game.MessageProgress >= 0.0f)
            {
                float progress = Ease.Clamp01(game.MessageProgress);
                last = y;
                target?.Rect(0.0f, y, full, 3.0f * u, UIKitColors.Faded(colour, 0.2f));
                if (progress > 0.0f) target?.Rect(-full / 2.0f + full * progress / 2.0f, y, full * progress, 3.0f * u, colour);
                y -= 12.0f * u;
            }
            GameScan scan = UIKit.Scan;
            // pips appear only for scans needing more than one player. For example, PlayersMax 4
            // spaces them 20 units apart at -30, -10, 10 and 30, filled for the first PlayersIn.
            if (scan.Active && scan.PlayersMax > 1 && (game.MessageStyle is InteractionStyle.Scan or InteractionStyle.ScanAlarm))
            {
                float left = -(scan.PlayersMax - 1) * 20.0f * u / 2.0f;
                last = y;
                for (int i = 0; i < scan.PlayersMax; i++)
                {
                    float x = left + i * 20.0f * u;
                    if (i < scan.PlayersIn) target?.Plate(x, y, 14.0f * u, 8.0f * u, 2.0f * u, colour);
                    else target?.Frame(x, y, 14.0f * u, 8.0f * u, 2.0f * u, UIKitColors.Faded(colour, 0.45f));
                }
                y -= 16.0f * u;
            }
            y -= 6.0f * u;
        }
        if (ShowPickups)
        {
            GamePickups pickups = UIKit.Pickups;
            for (int i = 0; i < pickups.Count; i++)
            {
                target?.Text(pickups.Text(i), 0.0f, y, detailSize, UIKitColors.Faded(UIKitColors.Cockpit, 0.62f), HudAlign.Centre, false);
                last = y; y -= (detailSize + 6.0f) * u;
            }
        }
        return last;
    }
}
