/*
 * A radial menu driven once per frame. Prepare reads the key, mouse buttons, number keys, scroll
 * and raw mouse motion into a WheelInput, and WheelControl.Step turns that into Opened, Chosen or
 * Closed. Opening resets the pointer and hover state and takes an input lease that blocks the
 * game's inputs. That lease is dropped only after the closing frame has passed and the mouse
 * buttons are up. Tick draws the pool, the tick ring, one plate per item, the hub, the readout and
 * the pointer. It uses wedge sprites rasterised on demand and cached both in a static table and on
 * each page.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ForgeCore;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using UiImage = UnityEngine.UI.Image;

namespace ForgeUI;

/// <summary>
/// A radial menu bound to a key: hold, move towards what you want, release to pick.
/// </summary>
public sealed class HudWheel : HudWidget
{
    /// <summary>
    /// Outer radius of the wheel in pixels at a 1080-high window; the pointer's _x and _y are
    /// measured in these radii, so 1 sits on the rim.
    /// </summary>
    private const float RadiusPx = 230;
    /// <summary>
    /// Pixels a fully hovered plate slides outward along its own direction, and the share by which
    /// it grows (3.5%).
    /// </summary>
    private const float Lift = 6;
    private const float Grow = 0.035f;
    /// <summary>
    /// Length of the linear fade after closing; Prepare keeps the widget visible for this long so
    /// the fade can play.
    /// </summary>
    private const float CloseSeconds = 0.14f;
    /// <summary>
    /// The pointer is clamped to 1.15 radii, a little past the rim.
    /// </summary>
    private const float Reach = 1.15f;
    private const float OpenSeconds = 0.18f;
    private const float SlotSeconds = 0.14f;
    /// <summary>
    /// Arrival stagger: slot k starts k × 0.022 s after opening or a page change, so with 8 slots
    /// the last starts at 0.154 s and settles at 0.294 s.
    /// </summary>
    private const float SlotDelay = 0.022f;
    /// <summary>
    /// Negative, so an arriving plate starts 14 units displaced towards the centre and slides out
    /// as arrive goes from 0 to 1.
    /// </summary>
    private const float ArriveLift = -14;
    /// <summary>
    /// Degrees per second the tick ring turns; Draw also reuses it as the chevron's line width in
    /// units.
    /// </summary>
    private const float TickDegreesPerSecond = 2.5f;
    /// <summary>
    /// Radii below are shares of the wheel radius: the plate face ends at 0.88, the rim ring spans
    /// 0.9 to 0.925, and the lit rim reaches 0.965.
    /// </summary>
    private const float FaceOuter = 0.88f;
    private const float RimInner = 0.9f;
    private const float RimOuter = 0.925f;
    private const float RimLitOuter = 0.965f;
    private const float TicksScale = 1.06f;
    private const float HubRingInner = 0.965f;
    /// <summary>
    /// Digits sit at 0.8 of the radius, pulled back 0.2 of a half-wedge from the slot's far edge.
    /// </summary>
    private const float NumberRadius = 0.8f;
    private const float NumberBack = 0.2f;
    /// <summary>
    /// Slot cap: _hover, Numbers, Keypad and Digits hold 8 entries each, and Shape clamps counts to
    /// 8.
    /// </summary>
    private const int Max = 8;
    /// <summary>
    /// Wedge textures are 512×512, with each pixel averaged from 2×2 samples.
    /// </summary>
    private const int Size = 512;
    private const int Super = 2;
    private const float DegreesPerRadian = 57.29578f;
    private const float RadiansPerDegree = 0.01745f;
    /// <summary>
    /// Static, so every wheel shares one set of settings; BindSettings binds each entry once.
    /// </summary>
    private static ConfigEntry<float> _deadZone;
    private static ConfigEntry<float> _hoverSeconds;
    private static ConfigEntry<float> _textScale;
    private static ConfigEntry<bool> _contrast;

    /// <summary>
    /// The control asks for item counts and usability through these callbacks, which return 0 or
    /// false for a page or slot beyond the current pages.
    /// </summary>
    private readonly WheelControl _control;
    private HudCanvas _canvas;
    private InputLease _lease;
    /// <summary>
    /// The page drawn last; a mismatch with the control's page restarts the slots' arrival.
    /// </summary>
    private int _shownPage;
    /// <summary>
    /// Pointer position in wheel radii from the centre, with y growing with upward mouse motion.
    /// </summary>
    private float _x, _y;
    /// <summary>
    /// Eased hover amount per slot, from 0 to 1.
    /// </summary>
    private readonly float[] _hover = new float[Max];
    private WheelPage[] _pages = Array.Empty<WheelPage>();
    /// <summary>
    /// Frame of the last close; the lease is kept at least until a later frame.
    /// </summary>
    private int _closedFrame = -1;
    /// <summary>
    /// Slot drawn lit while the wheel fades after a choice, or -1 for none.
    /// </summary>
    private int _flashSlot = -1;
    /// <summary>
    /// Negative infinity makes every elapsed time infinite before the first open, so animations
    /// read as finished and the close fade is already over.
    /// </summary>
    private float _closedAt = float.NegativeInfinity;
    private float _openedAt = float.NegativeInfinity;
    private float _pageAt = float.NegativeInfinity;

    internal HudWheel(KeyAction key)
    {
        Key = key;
        _control = new WheelControl(
            page => page < _pages.Length ? _pages[page].Items.Count : 0,
            (page, slot) => page < _pages.Length && slot < _pages[page].Items.Count && _pages[page].Items[slot].Usable);
        BindSettings();
    }

    public KeyAction Key { get; }

    /// <summary>Asked while the wheel may open or stay open, after the game state and the
    /// player's focus; false keeps it shut.</summary>
    public Func<bool> CanOpen { get; set; }

    /// <summary>The player picked an item: release of a hold, a click of a toggle, a number.</summary>
    public event Action<WheelItem> Chosen;

    /// <summary>Middle click over a slot: an alternative action.</summary>
    public event Action<WheelItem> Secondary;

    public bool IsOpen => _control.IsOpen;
    public bool HoldsInput => _lease != null;

    public int Page
    {
        get => _control.Page;
        // Wraps into range, including negatives: with 3 pages, -1 gives 2 and 4 gives 1; with no
        // pages the page is 0.
        set => _control.Page = _pages.Length == 0 ? 0 : (value % _pages.Length + _pages.Length) % _pages.Length;
    }

    public void SetPages(params WheelPage[] pages)
    {
        // Null becomes no pages; re-setting Page wraps the current page into the new count.
        _pages = pages ?? Array.Empty<WheelPage>();
        _control.Pages = _pages.Length;
        Page = _control.Page;
    }

    public void Highlight(HashSet<string> ids)
    {
        // Items whose Id is in the set pulse in Draw; all other items are cleared.
        foreach (var page in _pages)
            foreach (var item in page.Items)
                item.Highlight = ids.Contains(item.Id);
    }

    /// <summary>Shut the wheel without choosing, for instance when the game state it depends on ends.</summary>
    public void Close()
    {
        // Closed(-1) starts the fade with no slot flashing.
        if (_control.Close() == WheelStep.Closed) Closed(-1);
    }

    private static void BindSettings()
    {
        // ??= binds each entry only on the first wheel built.
        _deadZone ??= Settings.Bind("EvtaNix.ForgeUI", "Wheel", "DeadZone", 0.35f, "The radius of a wheel's centre, as a share of the wheel (0.15 to 0.6): releasing the key or clicking there chooses nothing.");
        _hoverSeconds ??= Settings.Bind("EvtaNix.ForgeUI", "Wheel", "HoverSeconds", 0.08f, "How long a wheel slot takes to lift out under the pointer, in seconds (0 to 0.3).");
        _textScale ??= Settings.Bind("EvtaNix.ForgeUI", "Wheel", "TextScale", 1.0f, "The size of the texts on a wheel, 0.75 to 2.");
        _contrast ??= Settings.Bind("EvtaNix.ForgeUI", "Wheel", "HighContrast", false, "Draws wheels with solid dark slots, white texts and a white outline round the hovered slot instead of the accent colour.");
    }

    /// <summary>
    /// Clamped to the ranges the descriptions give, with the defaults used while nothing is bound.
    /// </summary>
    private static float DeadZone => Math.Clamp(_deadZone?.Value ?? 0.35f, 0.15f, 0.6f);
    private static float HoverSeconds => Math.Clamp(_hoverSeconds?.Value ?? 0.08f, 0f, 0.3f);
    private static float TextScale => Math.Clamp(_textScale?.Value ?? 1f, 0.75f, 2f);
    private static bool HighContrast => _contrast?.Value ?? false;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -300, -50, -5, -200, 0, false)
        {
            Font = UIKitFont.Tech
        };
        // Warms the sprite cache for the pages set so far; pages set later get their shapes built
        // on first draw by PageShapes.
        BuildShapes();
    }

    /// <summary>
    /// Read the key and the pointer; a failure closes the wheel. The input lease is dropped
    /// once the wheel is shut and the mouse buttons are up.
    /// </summary>
    internal override void Prepare(HudElement hud, float now)
    {
        // A throw from Read is logged, and an open wheel is forced shut with no choice made.
        try { Read(hud); }
        catch (Exception exc)
        {
            Plugin.Error("ui-wheel-failed-closed", $"{Id}: the wheel failed and was closed: {exc}");
            if (_control.IsOpen)
            {
                _control.Close();
                Closed(-1);
            }
        }
        // The lease goes only when the wheel is shut, the closing frame has passed, and neither
        // left nor right button is held.
        if (_lease != null && !_control.IsOpen && Time.frameCount > _closedFrame && !UnityEngine.Input.GetMouseButton(0) && !UnityEngine.Input.GetMouseButton(1))
        {
            _lease.Dispose();
            _lease = null;
        }
        // Stays visible for CloseSeconds after closing so Draw can fade it out.
        Visible = _control.IsOpen || Frame.UnscaledTime - _closedAt < CloseSeconds;
    }

    private void Read(HudElement hud)
    {
        // Pushed to the control every frame so a changed setting takes effect at once.
        _control.DeadZone = DeadZone;
        var hold = Key.Mode == KeyMode.Hold;
        // In hold mode the key's release ends the wheel, in toggle mode a second press does; Lost
        // is set whenever Playing fails.
        var input = new WheelInput { Open = Key.Pressed, End = hold ? Key.Released : Key.Pressed, Lost = !Playing() };
        if (_control.IsOpen)
        {
            // Clicks, cancels, numbers, scroll and pointer motion are read only while the wheel is
            // open.
            input.Click = UnityEngine.Input.GetMouseButtonDown(0);
            input.Cancel = UnityEngine.Input.GetMouseButtonDown(1) || UnityEngine.Input.GetKeyDown(KeyCode.Escape);
            // Keys 1 to 8 on the main row or keypad; the first one down wins, and Number stays 0
            // when none is.
            for (var i = 0; i < Numbers.Length; i++)
                if (UnityEngine.Input.GetKeyDown(Numbers[i]) || UnityEngine.Input.GetKeyDown(Keypad[i])) { input.Number = i + 1; break; }
            var scroll = UnityEngine.Input.mouseScrollDelta.y;
            // Scrolling down gives 1, scrolling up gives -1.
            input.Scroll = scroll < 0 ? 1 : scroll > 0 ? -1 : 0;
            MovePointer(hud);
            input.X = _x;
            input.Y = _y;
            // Fires before Step, so it acts on the slot hovered after the previous frame's step.
            if (UnityEngine.Input.GetMouseButtonDown(2)) SecondaryOnHovered();
        }

        switch (_control.Step(in input))
        {
            case WheelStep.Opened:
                // The pointer starts at the centre with no hover and no flash.
                _x = _y = 0;
                Array.Clear(_hover);
                _flashSlot = -1;
                _openedAt = Frame.UnscaledTime;
                // A new lease is taken only when none is held, so reopening before release reuses
                // the old one.
                if (_lease == null || !_lease.IsHeld)
                {
                    _lease = InputLease.Take("EvtaNix.ForgeUI");
                    _lease.Block(Blocked);
                }
                break;
            case WheelStep.Chosen:
                // Recorded before the handler runs, so the wheel is already closed, with the
                // chosen slot flashing, even if the handler throws.
                Closed(_control.ChosenSlot);
                var chosen = _pages[_control.ChosenPage].Items[_control.ChosenSlot];
                try { Chosen?.Invoke(chosen); }
                catch (Exception exc) { Plugin.Error("ui-wheel-choice-handler-threw", $"{Id}: a wheel choice handler threw: {exc}"); }
                break;
            case WheelStep.Closed:
                Closed(-1);
                break;
        }
    }

    private void SecondaryOnHovered()
    {
        var slot = _control.Hovered;
        // Ignores a middle click with no hovered slot or with indices beyond the current page.
        if (_control.Page >= _pages.Length || slot < 0 || slot >= _pages[_control.Page].Items.Count) return;
        try { Secondary?.Invoke(_pages[_control.Page].Items[slot]); }
        catch (Exception exc) { Plugin.Error("ui-wheel-secondary-handler-threw", $"{Id}: a wheel secondary handler threw: {exc}"); }
    }

    private void Closed(int slot)
    {
        // The frame holds the lease, the time drives the fade, and the slot is what flashes.
        _closedFrame = Time.frameCount;
        _closedAt = Frame.UnscaledTime;
        _flashSlot = slot;
    }

    /// <summary>
    /// In a level, in first-person view, with nothing else of the mod's in the way, and
    /// allowed by <see cref="CanOpen"/>.
    /// </summary>
    private bool Playing()
    {
        try
        {
            // Any failure to read the game state counts as not playing, which makes the control
            // see Lost.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || HudFocus.Away)
                return false;
            if (FocusStateManager.CurrentState != eFocusState.FPS) return false;
        }
        catch (Exception exc) { Plugin.Error("ui-wheel-could-not-read-game-state", $"{Id}: the wheel could not read the game state: {exc}"); return false; }
        // With no CanOpen set, the wheel may open.
        return CanOpen?.Invoke() ?? true;
    }

    /// <summary>
    /// Moves the pointer by the raw mouse motion, scaled to the wheel's radius, and keeps it
    /// within reach of the rim.
    /// </summary>
    private void MovePointer(HudElement hud)
    {
        // With no screen bounds, the pointer stays put for this frame.
        if (!HudPointer.ScreenBounds(hud, out var left, out _, out var right, out _)) return;
        var radius = RadiusPx * Unit(hud);
        if (radius <= 0f) return;
        // Converts raw mouse axes into wheel radii: screen pixels to HUD pixels, then divided by
        // the radius. At 1080p with a full-width HUD, motion worth 115 px moves _x by 0.5.
        var heading = HudPointer.Speed * (right - left) / Math.Max(1, Screen.width) / radius;
        (_x, _y) = WheelMath.Clamp(_x + UnityEngine.Input.GetAxisRaw("Mouse X") * heading, _y + UnityEngine.Input.GetAxisRaw("Mouse Y") * heading, Reach);
    }

    /// <summary>Screen pixels per unit: the window height over 1080.</summary>
    private static float Unit(HudElement hud) => hud.HalfHeight > 0 ? hud.HalfHeight / 540f : 1;

    internal override void Tick(HudElement hud, float now, float dt)
    {
        // With no canvas, or if Begin fails, nothing is drawn and End is skipped.
        if (_canvas == null || !_canvas.Begin()) return;
        // With no pages nothing is drawn, which is why Draw can index _pages.
        if (_pages.Length > 0 && HudPointer.ScreenBounds(hud, out var left, out var bottom, out var right, out var top))
            Draw((left + right) / 2f, (bottom + top) / 2f, dt);
        _canvas.End();
    }

    private void Draw(float cx, float cy, float dt)
    {
        var canvas = _canvas;
        var unit = canvas.Unit;
        var now = Frame.UnscaledTime;
        var area = DeadZone;
        var textScale = TextScale;
        var contrast = HighContrast;

        var open = _control.IsOpen;
        // Opening eases out over OpenSeconds; closing fades linearly over CloseSeconds.
        var unfold = open ? Ease.OutCubic(Math.Clamp((now - _openedAt) / OpenSeconds, 0f, 1f)) : 1f;
        // Closing fade: 0.07 s after closing, shown is 1 - 0.07/0.14 = 0.5.
        var shown = open ? unfold : Math.Clamp(1f - (now - _closedAt) / CloseSeconds, 0f, 1f);
        // Opening grows the radius from 0.9 to 1.0 of RadiusPx; closing swells it from 1.0 towards
        // 1.03 as it fades.
        var inner = RadiusPx * unit * (open
            ? RimInner + 0.1f * unfold
            : 1f + 0.03f * (1f - shown));

        // A page change restarts the staggered arrival from now.
        if (_shownPage != _control.Page)
        {
            _shownPage = _control.Page;
            _pageAt = now;
        }

        // Math.Min keeps the index inside the pages.
        var page = _pages[Math.Min(_control.Page, _pages.Length - 1)];
        var n = page.Items.Count;
        // While fading, the chosen slot stands in for the hover so its plate stays lifted.
        var hovered = open ? _control.Hovered : _flashSlot;
        var hoverRate = HoverSeconds;
        // Plate faces start 0.03 outside the dead zone, so a dead zone of 0.35 gives 0.38.
        var faceInner = area + 0.03f;
        // The cached shapes this page reads, baked for the centre radius.
        var shapes = PageShapes(page, n, faceInner);
        var face = shapes[0];
        var edge = shapes[1];
        var rim = shapes[2];
        var rimLit = shapes[3];

        // A soft grey pool behind the wheel with a slowly turning ring of ticks.
        var printing = contrast ? Color.white : UIKitColors.Cockpit;
        var pool = contrast ? new Color(0f, 0f, 0f, 0.5f) : new Color(UIKitColors.Shade.r, UIKitColors.Shade.g, UIKitColors.Shade.b, 0.5f);
        // The pool is 2.7 times the inner radius across, fading with the wheel.
        canvas.Sprite(Shape(ShapeKind.Soft, 1, 0f, 1f), cx, cy, inner * 2.7f, inner * 2.7f, UIKitColors.Faded(pool, shown), 0f);
        var ticksSize = inner * 2f * TicksScale;
        canvas.Sprite(Shape(ShapeKind.Ticks, 1, 0f, 1f), cx, cy, ticksSize, ticksSize, UIKitColors.Faded(printing, 0.42f * shown), now * TickDegreesPerSecond);

        // Time since the later of opening and the last page change.
        var since = now - Math.Max(_openedAt, _pageAt);
        var half = MathF.PI / Math.Max(1, n);
        for (var slot = 0; slot < n; slot++)
        {
            var item = page.Items[slot];
            // Every slot eases towards 1 if hovered and 0 if not, at the HoverSeconds rate.
            _hover[slot] = WheelMath.Approach(_hover[slot], slot == hovered ? 1f : 0f, dt, hoverRate);
            var hover = _hover[slot];
            // Slot 2 at 0.1 s: (0.1 - 0.044) / 0.14 = 0.4 before easing.
            var arrive = open ? Ease.OutCubic(Math.Clamp((since - slot * SlotDelay) / SlotSeconds, 0f, 1f)) : 1f;
            var alpha = shown * arrive;
            // Hidden slots still updated their hover above.
            if (alpha <= 0f) continue;

            var (dx, dy) = WheelMath.Direction(slot, n);
            var plateLift = (Lift * hover + (1f - arrive) * ArriveLift) * unit;
            var plateSize = 2f * inner * (1f + Grow * hover);
            var x = cx + dx * plateLift;
            var y = cy + dy * plateLift;
            // Each slot's wedge, drawn pointing up, is turned by slot × 360 / n degrees, so slot 1
            // of 4 turns 90.
            var rotation = -slot * 360f / n;

            var armed = !open && slot == _flashSlot;
            // A fading chosen slot is fully lit; highlighted items pulse between 0.35 and 0.85;
            // the larger of that and the hover wins.
            var tint = Math.Max(armed ? 1f : hover, item.Highlight ? 0.6f + 0.25f * MathF.Sin(now * 6f) : 0f);
            var plate = contrast
                ? new Color(0f, 0f, 0f, item.Usable ? 0.82f : 0.55f)
                : UIKitColors.Faded(UIKitColors.Plate, item.Usable ? 0.66f : 0.4f);
            // In high contrast the plate stays dark and the accent appears only in the ink and
            // rim.
            if (!contrast && tint > 0f) plate = Color.Lerp(plate, UIKitColors.Faded(UIKitColors.Accent, armed ? 0.8f : 0.34f), tint);
            canvas.Sprite(face, x, y, plateSize, plateSize, UIKitColors.Faded(plate, alpha), rotation);

            var ink = Color.Lerp(UIKitColors.Faded(printing, item.Usable ? 0.34f : 0.14f), contrast ? Color.white : UIKitColors.Accent, tint);
            canvas.Sprite(edge, x, y, plateSize, plateSize, UIKitColors.Faded(ink, alpha), rotation);
            // The plain rim fades out as tint rises while the lit rim below fades in.
            canvas.Sprite(rim, x, y, plateSize, plateSize, UIKitColors.Faded(printing, (item.Usable ? 0.5f : 0.16f) * (1f - tint) * alpha), rotation);
            if (tint > 0f) canvas.Sprite(rimLit, x, y, plateSize, plateSize, UIKitColors.Faded(armed || contrast ? Color.white : UIKitColors.Accent, tint * alpha), rotation);

            // The item's icon, or its name.
            var scale = inner * (1f + Grow * hover);
            // Middle of the face band: with faceInner 0.38 it is (0.88 + 0.38) / 2 = 0.63 of the
            // scaled radius.
            var centre = (FaceOuter + faceInner) / 2f * scale;
            var labelX = x + dx * centre;
            var labelY = y + dy * centre;
            var labelColor = !item.Usable
                ? (contrast ? new Color(1f, 1f, 1f, 0.5f) : UIKitColors.Faded(printing, 0.32f))
                : Color.Lerp(UIKitColors.Faded(printing, 0.96f), Color.white, tint);
            labelColor = UIKitColors.Faded(labelColor, alpha);
            if (item.Icon != null)
            {
                // Icons take 82% of the face band's width, 10% more when hovered.
                var size = scale * (FaceOuter - faceInner) * 0.82f * (1f + 0.1f * hover);
                canvas.Icon(item.Icon, labelX, labelY, size, size, labelColor);
            }
            else
            {
                canvas.Text(Show(item.Name), labelX, labelY, 15f * textScale, labelColor,
                    HudAlign.Centre, hover > 0.5f);
            }
            // The digit sits 0.8 of a half-wedge past the slot's centre angle: with 4 slots, slot
            // 0 is 36° from straight up.
            var numberAngle = (slot * 2f + 1f - NumberBack) * half;
            var numberRadius = scale * NumberRadius;
            canvas.Text(Digits[slot],
                x + MathF.Sin(numberAngle) * numberRadius,
                y + MathF.Cos(numberAngle) * numberRadius,
                11f * textScale, UIKitColors.Faded(tint > 0.5f ? (contrast ? Color.white : UIKitColors.Accent) : UIKitColors.Faded(printing, contrast ? 1f : 0.55f), alpha),
                HudAlign.Centre, tint > 0.5f);
        }

        // The hub: a dark disc behind the pointer, ringed in the printing colour.
        var hub = 2f * area * inner * 0.92f;
        // The hub disc is 0.92 of the dead zone across, so the face band starts past its edge.
        canvas.Sprite(Shape(ShapeKind.Fill, 1, 0f, 1f), cx, cy, hub, hub, UIKitColors.Faded(contrast ? Color.black : UIKitColors.Plate, (contrast ? RimInner : 0.82f) * shown), 0f);
        // A thin ring from 0.965 to 1 of the hub's radius.
        canvas.Sprite(Shape(ShapeKind.Fill, 1, HubRingInner, 1f), cx, cy, hub, hub, UIKitColors.Faded(printing, 0.6f * shown), 0f);

        // The centre readout: the hovered item while there is one, else the page name;
        // and the dots of the pages, the current one wider and brighter.
        var aimed = hovered >= 0 && hovered < n;
        // A hovered slot on the current page names the item; otherwise the page title shows.
        var headline = aimed ? Show(page.Items[hovered].Name) : Show(page.Title);
        var paged = _pages.Length > 1;
        // With several pages the headline moves up to leave room for the dots beneath.
        canvas.Text(headline, cx, cy + (paged ? 7f * unit * textScale : 0), (aimed ? 20f : 17f) * textScale,
            UIKitColors.Faded(contrast || aimed ? Color.white : UIKitColors.Faded(printing, 0.92f), shown),
            HudAlign.Centre, aimed);
        if (paged)
        {
            var step = 15f * unit;
            // Dots are centred on cx: 3 pages at step 15 start at cx - 15.
            var first = cx - (_pages.Length - 1) * step / 2f;
            for (var i = 0; i < _pages.Length; i++)
            {
                var current = i == _control.Page;
                canvas.Cell(first + i * step, cy - 15f * unit * textScale, 12f * unit, (current ? 6f : 4f) * unit,
                    UIKitColors.Faded(current ? (contrast ? Color.white : UIKitColors.Accent) : UIKitColors.Faded(printing, 0.3f), shown));
            }
        }

        // The pointer and chevron are drawn only while open, not during the fade.
        if (!open) return;

        var pointerX = cx + _x * inner;
        var pointerY = cy + _y * inner;

        // A chevron outside the hub, pointing the way the pointer has left the centre.
        var distance = MathF.Sqrt(_x * _x + _y * _y);
        // The chevron shows once the pointer leaves the hub.
        if (distance > area * 0.92f)
        {
            var ux = _x / distance;
            var uy = _y / distance;
            // Tip 13 units past the hub's edge; each arm runs back 10 units and 9 to one side,
            // along the perpendicular (-uy, ux).
            var r = area * inner * 0.92f + 13f * unit;
            var t = r - 10f * unit;
            var chevronHalf = 9f * unit;
            var lineWidth = TickDegreesPerSecond * unit;
            var chevronColour = UIKitColors.Faded(contrast ? Color.white : UIKitColors.Accent, unfold);
            canvas.Line(cx + ux * t - uy * chevronHalf, cy + uy * t + ux * chevronHalf, cx + ux * r, cy + uy * r, lineWidth, chevronColour);
            canvas.Line(cx + ux * t + uy * chevronHalf, cy + uy * t - ux * chevronHalf, cx + ux * r, cy + uy * r, lineWidth, chevronColour);
        }

        // The pointer: a dark diamond with a bright one inside.
        canvas.Sprite(UIKitSprites.Pixel, pointerX, pointerY, 12f * unit, 12f * unit, UIKitColors.Shade, 45f);
        // The bright inner diamond goes over the dark 12-unit one.
        canvas.Sprite(UIKitSprites.Pixel, pointerX, pointerY, 7f * unit, 7f * unit, contrast ? Color.white : UIKitColors.Bright, 45f);
    }

    /// <summary>
    /// One page's four shapes, kept on the page and rebuilt when the dead zone changes or
    /// one of them was collected.
    /// </summary>
    private static Sprite[] PageShapes(WheelPage page, int count, float inner)
    {
        // Cache key: the inner radius rounded to 1/200, so 0.38 gives 76; a new dead zone or a
        // destroyed sprite rebuilds the set.
        var key = (int)MathF.Round(inner * 200);
        var shapes = page.Shapes;
        if (shapes != null && page.ShapesKey == key
            && !shapes[0].WasCollected && !shapes[1].WasCollected && !shapes[2].WasCollected && !shapes[3].WasCollected)
            return shapes;

        // The sets here pass through Shape, so they also share the static cache.
        page.ShapesKey = key;
        return page.Shapes = new[]
        {
            Shape(ShapeKind.Fill, count, inner, FaceOuter),
            Shape(ShapeKind.Edge, count, inner, FaceOuter),
            Shape(ShapeKind.Fill, count, RimInner, RimOuter),
            Shape(ShapeKind.Fill, count, RimInner, RimLitOuter),
        };
    }

    /// <summary>
    /// Makes the cached shapes ahead of drawing: the shared ones and each page's set for the
    /// current dead zone.
    /// </summary>
    private void BuildShapes()
    {
        // Uses the same inner + 0.03 as Draw, so the warmed keys match what PageShapes asks for.
        var inner = DeadZone;
        Shape(ShapeKind.Soft, 1, 0, 1);
        Shape(ShapeKind.Ticks, 1, 0, 1);
        Shape(ShapeKind.Fill, 1, 0, 1);
        Shape(ShapeKind.Fill, 1, HubRingInner, 1);
        const ShapeKind fill = ShapeKind.Fill, edge = ShapeKind.Edge;
        foreach (var page in _pages)
        {
            var count = page.Items.Count;
            Shape(fill, count, inner + 0.03f, FaceOuter);
            Shape(edge, count, inner + 0.03f, FaceOuter);
            Shape(fill, count, RimInner, RimOuter);
            Shape(fill, count, RimInner, RimLitOuter);
        }
    }

    /// <summary>A wedge of the wheel with its tip cut off: a plate's face, its edges or its rim ring.</summary>
    private static Sprite Shape(ShapeKind kind, int count, float inner, float outer)
    {
        // Counts outside 1 to 8 are clamped, so an empty page gets a whole ring.
        count = Math.Clamp(count, 1, Max);
        // Radii rounded to 1/200 in the key, so nearly equal floats share one sprite; the name is
        // built from the same numbers.
        var key = (kind, count, (int)MathF.Round(inner * 200), (int)MathF.Round(outer * 200));
        if (Wedges.TryGetValue(key, out var built) && built != null && !built.WasCollected) return built;
        // Half a wedge's angle: 45° for 4 slots.
        var half = MathF.PI / count;
        // Radii are halved because the texture spans -0.5 to 0.5 from its centre, so a share of 1
        // reaches the edge.
        var from = inner / 2f;
        var to = outer / 2f;
        // The callback returns each pixel's coverage from 0 to 1, averaged over the subsamples.
        built = NativeUi.Build($"ForgeUI.Wheel.{kind}{count}.{key.Item3}.{key.Item4}", Size, Size, Size, (px, py) =>
        {
            var covered = 0f;
            for (var sy = 0; sy < Super; sy++)
                for (var sx = 0; sx < Super; sx++)
                {
                    // Subsample centres, mapped so the texture's middle is 0.
                    var x = (px + (sx + 0.5f) / Super) / Size - 0.5f;
                    var y = (py + (sy + 0.5f) / Super) / Size - 0.5f;
                    var r = MathF.Sqrt(x * x + y * y);
                    switch (kind)
                    {
                        case ShapeKind.Soft:
                        {
                            if (r >= 0.5f) break;
                            // Smoothstep falloff to the edge: at r = 0.25, fade is 0.5 and
                            // coverage is 0.5.
                            var fade = 1f - r / 0.5f;
                            covered += fade * fade * (3f - 2f * fade);
                            break;
                        }
                        case ShapeKind.Ticks:
                        {
                            // Ticks fill only the band 0.47 to 0.5; a major tick every 30° has a
                            // half-width of 0.0018 in arc length.
                            if (r > 0.5f || r < 0.47f) break;
                            var angle = (MathF.Atan2(x, y) * DegreesPerRadian + 360f) % 360f;
                            var spacing = angle % 30f;
                            if (MathF.Min(spacing, 30f - spacing) * RadiansPerDegree * r < 0.0018f) { covered += 1f; break; }
                            var minor = angle % 6f;
                            // Minor ticks every 6° are thinner and only in the outer part of the
                            // band.
                            if (r >= 0.485f && MathF.Min(minor, 6f - minor) * RadiansPerDegree * r < 0.0011f) covered += 1f;
                            break;
                        }
                        default:
                        {
                            // Every other kind starts from the ring between the two halved radii.
                            if (r > to || r < from) break;
                            var edge = MathF.Min(r - from, to - r);
                            // With several slots, the ring is cut to a wedge centred straight up;
                            // slant is the distance to the nearer side less 0.008, which leaves a
                            // gap between plates.
                            if (count > 1)
                            {
                                var angle = MathF.Abs(MathF.Atan2(x, y));
                                if (angle > half) break;
                                var slant = r * MathF.Sin(half - angle) - 0.008f;
                                if (slant < 0) break;
                                edge = MathF.Min(edge, slant);
                            }
                            // Fill covers the whole wedge; Edge covers only a 0.0032-wide band
                            // inside its outline.
                            if (kind == ShapeKind.Fill || edge < 0.0032f) covered += 1f;
                            break;
                        }
                    }
                }
            // The share of the four subsamples covered.
            return covered / (Super * Super);
        });
        Wedges[key] = built;
        return built;
    }

    /// <summary>The game's inputs held back while the wheel holds its lease.</summary>
    private static readonly InputAction[] Blocked =
    {
        InputAction.CharacterForward,
        InputAction.CharacterBackward,
        InputAction.CharacterLeft,
        InputAction.CharacterRight,
        InputAction.CharacterJump,
        InputAction.CharacterAttack,
        InputAction.CharacterCrouch,
        InputAction.InteractPrimary,
        InputAction.InteractSecondary,
        InputAction.InteractTertiary,
        InputAction.ToggleFlashlight,
        InputAction.Ping,
        InputAction.FireWeaponPrimary,
        InputAction.FireWeaponSecondary,
        InputAction.FireWeaponThird,
        InputAction.ReloadWeapon,
        InputAction.Hack,
        InputAction.PlaceMine,
        InputAction.ResourcePack,
        InputAction.ToolPack,
        InputAction.PreviousPack,
        InputAction.NextPack,
        InputAction.QuitDialog,
    };

    /// <summary>
    /// Index i selects Number i + 1, matching the same index in Keypad.
    /// </summary>
    private static readonly KeyCode[] Numbers =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
        KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8,
    };

    private static readonly KeyCode[] Keypad =
    {
        KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
        KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8,
    };

    private static readonly string[] Digits = { "1", "2", "3", "4", "5", "6", "7", "8" };
    /// <summary>
    /// Shared by every wheel, keyed by kind, count and the rounded radii.
    /// </summary>
    private static readonly Dictionary<(ShapeKind, int, int, int), Sprite> Wedges = new();

    private enum ShapeKind : byte { Fill, Edge, Soft, Ticks }

}
