/*
 * draws a set of text readouts that are re-read on every tick. Inline puts them side by side on
 * one row, with faint dividers between non-empty entries. Otherwise they form a fixed-height
 * column where empty lines keep their space. Both layouts place the block inside the slot using
 * the hud's flow alignment.
 */
using System;
using UnityEngine;

namespace ForgeUI;

// a small readout: each line is a function that returns text or empty. a failing line is logged and turned off.
public sealed class HudLabel : HudWidget
{
    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    public Color Colour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.85f);
    public float Px { get; set; } = 16.0f;
    public float LineStep { get; set; } = 21.0f;
    public float Gap { get; set; } = 28.0f;

    readonly Func<string>[] _lines;
    readonly string[] _read;
    HudCanvas? _canvas;

    internal HudLabel(Func<string>[] lines)
    {
        _lines = lines;
        _read = new string[lines.Length];
    }

    public HudAlign Align { get; set; }
    public bool Inline { get; set; }

    internal override void Build(HudElement hud) => _canvas = new HudCanvas(hud, -100, -50, -5, -20);

    void Read()
    {
        for (int i = 0; i < _lines.Length; i++)
        {
            // a null result reads as empty. The catch swaps the line for one returning empty, so a
            // failing line is logged only once.
            try { _read[i] = _lines[i]() ?? ""; }
            catch (Exception ex) { Plugin.Error("ui-label-line-failed", "Label '" + Id + "' line " + i + " failed: " + ex); _lines[i] = () => ""; _read[i] = ""; }
        }
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas is null || !_canvas.Begin()) return;
        float u = _canvas.Unit, line = LineStep * u, slotW = hud.Slot.Width;
        (int align, int vSide) = HudFlow.Of(hud);
        float left = ScreenMath.Span(align, slotW);
        Read();
        if (Inline)
        {
            float gap = Gap * u, total = 0.0f;
            int entries = 0;
            for (int i = 0; i < _read.Length; i++)
                if (_read[i].Length > 0) total += (entries++ > 0 ? gap : 0.0f) + _canvas.TextWidth(_read[i], Px, false);
            float y = ScreenMath.Span(vSide, line) + line / 2.0f;
            float x = Align == HudAlign.Right ? left + slotW - total : Align == HudAlign.Centre ? left + (slotW - total) / 2.0f : left;
            bool first = true;
            for (int i = 0; i < _read.Length; i++)
            {
                if (_read[i].Length == 0) continue;
                // the divider sits in the middle of the gap before every entry except the first.
                if (!first) _canvas.Rect(x - gap / 2.0f, y, u, Px * 0.75f * u, UIKitColors.Faded(Colour, 0.4f));
                first = false;
                x += _canvas.Text(_read[i], x, y, Px, Colour, HudAlign.Left, false) + gap;
            }
            _canvas.End();
            return;
        }
        // height counts every line, empty ones too, so each line keeps its row while others blank
        // out.
        float height = _lines.Length * line, textX = Align == HudAlign.Right ? left + slotW : Align == HudAlign.Centre ? left + slotW / 2.0f : left;
        float textY = ScreenMath.Span(vSide, height) + height - line / 2.0f;
        for (int i = 0; i < _read.Length; i++)
        {
            if (_read[i].Length > 0) _canvas.Text(_read[i], textX, textY, Px, Colour, Align, false);
            textY -= line;
        }
        _canvas.End();
    }
}
