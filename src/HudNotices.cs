/*
 * Gives each mod a named handle that pushes lines into one static queue, which a single shared
 * widget draws. Register refuses a duplicate ID and creates the hidden view on the first
 * registration. Each frame, Prepare ticks the queue, sets visibility and resizes the slot when the
 * line count changes. Tick then draws each queued line as a shaded slab with a tone edge and text,
 * faded by the queue's alpha and shifted sideways while its slide is under 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>A mod's handle on the shared corner notice tape: up to six lines at a time, slabs
/// coloured by tone.</summary>
public sealed class HudNotices {
    internal HudNotices(string id) => Id = id;
    public string Id { get; }
    /// <summary>
    /// Null text becomes UIText.Empty and is resolved against this handle's texts; the handle
    /// travels with the line, as it does with Clear.
    /// </summary>
    public void Push(UIText text, NoticeTone tone = NoticeTone.Info, float seconds = 4f) =>
        NoticesView.Queue.Push((text ?? UIText.Empty).In(UIKit.TextsOf(Id)), tone, seconds, Time.time, this);
    public void Clear() => NoticesView.Queue.Clear(this);
}

/// <summary>The shared corner tape, all mods' lines in one widget: six at a time, each sliding
/// and fading in on arrival.</summary>
internal sealed class NoticesView : HudWidget {
    internal const int Capacity = 6;
    internal static readonly NoticeQueue Queue = new(Capacity);
    private static NoticesView _view;
    private static readonly List<HudNotices> Handles = new();

    internal static HudNotices Register(UIKitMod mod, string name) {
        string id = mod.Full(name, "notices");
        // An ID that Full rejects yields no handle and registers nothing.
        if (id == null) return null;
        foreach (var handle in Handles) if (handle.Id == id) {
            Plugin.Error("ui-notices-not-added-id-already-registered", $"Notices not added: the ID '{id}' is already registered.");
            return null;
        }
        if (_view == null) {
            // Only the first successful registration builds the view; its slot starts one Step
            // tall.
            _view = Hud.Add(ModIds.Join("EvtaNix.ForgeUI", "Notices"), new NoticesView(),
                new HudSlot(HudRegion.Notices, 0, Width, Step));
            if (_view == null) return null;
            _view.Visible = false;
        }
        var created = new HudNotices(id);
        Handles.Add(created);
        return created;
    }

    private HudCanvas _canvas;
    private const float LinePx = 16f, SlabHeight = 26f;
    private const float Step = 32f, PadX = 14f, EdgeWidth = 3f, SlideDistance = 36f, Width = 420f;

    private bool _drawn;
    internal override void Build(HudElement hud) {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        _drawn = false;
    }
    internal override void Prepare(HudElement hud, float now) {
        Queue.Tick(now);
        // Staying visible for one frame after the queue empties lets Tick draw once more and clear
        // the old lines.
        hud.Visible = Queue.Count > 0 || _drawn;   // still visible for the frame after empty, to clear itself
        if (Queue.Count == _count) return;
        _count = Queue.Count;
        // Slot height is one Step per line and never under one Step: three lines give 96, and none
        // gives 32.
        Hud.SetSlot(hud, new HudSlot(HudRegion.Notices, 0, Width, Math.Max(1, _count) * Step));
    }

    /// <summary>
    /// Starting at -1 makes the first Prepare always set the slot.
    /// </summary>
    private int _count = -1;

    internal override void Tick(HudElement hud, float now, float dt) {
        if (_canvas == null) return;
        if (Queue.Count == 0 && !_drawn) return;   // empty since Prepare: nothing to draw or clear
        if (!_canvas.Begin()) return;
        var (sign, side) = HudFlow.Of(hud);
        float sideSign = side <= 0 ? -1f : 1f;
        for (int i = 0; i < Queue.Count; i++) {
            string text = Queue.Text(i);
            float alpha = Queue.Alpha(i, now);
            float slide = (1f - Queue.Slide(i, now)) * SlideDistance;
            // Slab width is the estimated text width plus 28 of padding and the 3-wide edge.
            float slabW = TextWidth.Estimate(text, LinePx) + PadX * 2f + EdgeWidth;
            float left = ScreenMath.Span(sign, slabW) + (sign > 0 ? -slide : sign < 0 ? slide : 0f);
            float lineY = sideSign * (i * Step + SlabHeight / 2f);
            var tone = UIKitColors.Of(Queue.Tone(i));
            _canvas.Rect(left + slabW / 2f, lineY, slabW, SlabHeight, UIKitColors.Faded(UIKitColors.Shade, alpha));
            // The tone edge, on the screen side of the slab.
            float edgeX = sign < 0 ? left + slabW - EdgeWidth / 2f : left + EdgeWidth / 2f;
            _canvas.Rect(edgeX, lineY, EdgeWidth, SlabHeight, UIKitColors.Faded(tone, alpha));
            var textColour = UIKitColors.Faded(UIKitColors.Bright, alpha);
            if (sign < 0) _canvas.Text(text, left + slabW - EdgeWidth - PadX, lineY, LinePx, textColour, HudAlign.Right, bold: false);
            else _canvas.Text(text, left + EdgeWidth + PadX, lineY, LinePx, textColour, HudAlign.Left, bold: false);
        }
        // Records whether anything was drawn, so Prepare and Tick run one more time after the
        // queue empties.
        _drawn = Queue.Count > 0;
        _canvas.End();
    }
}
