using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

// One thing that can take the top of the screen: its own words, how long it holds, and the rank
// it has against the others that want the place. Higher wins.
public sealed class HudBanner
{
    internal HudBanner(string id, int priority)
    {
        this.Id = id;
        this.Priority = priority;
    }

    // Prefixed with the mod's ID by the queue.
    public string Id { get; }

    // Rank against what the other mods' banners want.
    public int Priority { get; }

    // Whether this one is the line at the top now.
    public bool IsShowing => BannerView.Queue.Current?.Owner == this;

    // Put up, or put in line; in the player's language.
    public void Show(UIText text, NoticeTone tone = NoticeTone.Info, float seconds = 2.5f, UIText sub = null)
    {
        var texts = UIKit.TextsOf(this.Id);
        // A null main or sub text becomes empty, and both are resolved in the texts registered for
        // this banner's ID.
        BannerView.Request(this, (text ?? UIText.Empty).In(texts), tone, seconds, (sub ?? UIText.Empty).In(texts));
    }

    // Takes it down now.
    public void Hide() => BannerView.Queue.Hide(this, UnityEngine.Time.time);

    // Taken off for good, in line or not.
    public void Remove() => BannerView.Unregister(this);
}

// One place on the screen the mods' banners share, one at a time, the strongest first.
internal sealed class BannerView : HudWidget
{
    // Seconds the text takes to pop to its size.
    private const float PopSeconds = 0.18f;

    // Seconds the text blinks in for.
    private const float BlinkSeconds = 0.9f;

    // Size of the main line.
    private const float MainPx = 46f;

    // Size of the sub line.
    private const float SubPx = 18f;

    // The banners that want the place, and the one that has it.
    internal static readonly BannerQueue Queue = new();

    // Every banner registered.
    private static readonly List<HudBanner> Handles = new();

    // Requests that ran out this frame.
    private static readonly List<BannerQueue.Request> Expired = new();

    // The window all of them share, null until one is made.
    private static BannerView _view;

    // Its drawing, built beside it.
    private HudCanvas _canvas;

    // Its lead's colour, taken at the turn rather than read every frame after it.
    private Color _colour;

    // The queue version the window was last sized to.
    private int _version = -1;

    // Adds a banner; null when its name cannot be built or is already taken.
    internal static HudBanner Register(UIKitMod mod, string name, int priority)
    {
        // The full ID is built from the mod and the name; null means it could not be built.
        var id = mod.Full(name, "banner");
        if (id is null)
        {
            return null;
        }

        foreach (var taken in Handles)
        {
            if (taken.Id == id)
            {
                Plugin.Error("ui-banner-not-added-id-already-registered", "Banner not added: the ID '" + id + "' is already registered.");

                return null;
            }
        }

        // The first banner registered makes the one window every banner shares; it stays hidden
        // until something is shown.
        if (_view is null)
        {
            _view = Hud.Add<BannerView>(
                ModIds.Join("EvtaNix.ForgeUI", "Banner"),
                new BannerView(),
                new HudSlot(HudRegion.CenterBanner, 0, 600f, 100f, 0, 0f));
            // When the window cannot be added, the banner is not registered, and the next Register
            // tries again.
            if (_view is null)
            {
                return null;
            }

            _view.Visible = false;
        }

        var handle = new HudBanner(id, priority);
        Handles.Add(handle);

        return handle;
    }

    // Takes a banner off for good, in line or on screen.
    internal static void Unregister(HudBanner banner)
    {
        // Hidden first, so a banner on screen or waiting in line goes with it.
        Queue.Hide(banner, UnityEngine.Time.time);
        Handles.Remove(banner);
    }

    // One banner's line, put in the queue.
    internal static void Request(HudBanner banner, string text, NoticeTone tone, float seconds, string sub)
        => Queue.Show(banner, banner.Id, banner.Priority, text, tone, seconds, sub, UnityEngine.Time.time);

    internal override void Build(HudElement hud)
    {
        this._canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        this._version = -1;
    }

    internal override void Prepare(HudElement hud, float now)
    {
        // Lets the queue drop what ran out, even on a frame nothing asks for anything.
        Expired.Clear();
        // Expired is cleared first because Tick adds to it and it is shared across frames.
        Queue.Tick(now, Expired);

        var lead = Queue.Current;
        hud.Visible = lead is not null;
        // The slot is resized only when the queue's version has changed, not on every frame.
        if (lead is null || Queue.Version == this._version)
        {
            return;
        }

        this._version = Queue.Version;
        // Info banners draw in the bright colour; every other tone uses its own colour.
        this._colour = lead.Tone == NoticeTone.Info ? UIKitColors.Bright : UIKitColors.Of(lead.Tone);

        // Sized to the lead's text, with room for its sub line.
        var w = TextWidth.Estimate(lead.Text, MainPx) + 40f;
        // For example, a main line estimated at 200 wide gives a 240-wide slot, 110 high with a
        // sub line and 80 without.
        var h = lead.Sub.Length > 0 ? 110f : 80f;

        Hud.SetSlot(hud, new HudSlot(HudRegion.CenterBanner, lead.Priority, w, h, 0, 0f));
    }

    // The lead's text, blinking in, popping to its size with its underline drawn out, and fading
    // over half a second once its time is up.
    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (this._canvas is null || !this._canvas.Begin())
        {
            return;
        }

        var lead = Queue.Current;
        var seconds = now - Queue.Started;
        if (lead is null || lead.Text.Length is 0)
        {
            this._canvas.End();
            return;
        }

        float alpha;
        if (seconds < BlinkSeconds)
        {
            // Alpha swings between 0.3 and 1 for the first 0.9 seconds, then holds at 1.
            alpha = 0.3f + (0.7f * Ease.Blink(seconds, 3.4f));
        }
        else
        {
            alpha = 1f;
        }

        if (seconds >= lead.Seconds)
        {
            // Once the banner's time is up, alpha falls to zero over 0.5 s on an in-cubic curve.
            alpha *= 1f - Ease.InCubic((seconds - lead.Seconds) / 0.5f);
        }

        // Scale goes from 0.75 to 1 over 0.18 s with an overshoot; at 46 px the text starts at
        // 34.5 px.
        var scale = 0.75f + (0.25f * Ease.OutBack(seconds / PopSeconds));
        var px = MainPx * scale;
        // The underline draws out to the text's width over 0.35 s.
        var underline = TextWidth.Estimate(lead.Text, px) * Ease.OutCubic(seconds / 0.35f);

        this._canvas.Text(lead.Text, 0, 0, px, UIKitColors.Faded(this._colour, alpha), HudAlign.Centre, true);

        this._canvas.Rect(0, -px * 0.62f, underline, 2f, UIKitColors.Faded(UIKitColors.Accent, alpha));

        if (lead.Sub.Length > 0)
        {
            this._canvas.Text(lead.Sub, 0, (-px * 0.62f) - 20f, SubPx,
                UIKitColors.Faded(UIKitColors.Text, alpha), HudAlign.Centre, false);
        }

        this._canvas.End();
    }
}
