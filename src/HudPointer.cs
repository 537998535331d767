using BepInEx.Configuration;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A HUD pointer of our own, drawn with an arrow sprite over the HUD, for widgets that
/// let the player point at something while the game plays on. While any widget holds
/// the pointer in a level, the cursor is released from the game, the game's own input
/// for it is blocked, and the pointer's place is kept in HUD space; when none does, the
/// cursor is locked again.
///
/// Each holder is one widget that wants the pointer free, so a second widget composes
/// by taking its own hold rather than deferring to the first one's.
/// </summary>
public static class HudPointer
{
    private static readonly List<PointerHold> Holds = [];
    private static readonly List<PointerToggle> Toggles = [];

    /// <summary>
    /// The pointer for one widget, which wants it free to move whenever <see cref="PointerHold.Active"/>.
    /// </summary>
    public static PointerHold Hold(string modId)
    {
        // A null id throws before the hold is added, so the list never holds a hold without an
        // owner.
        var hold = new PointerHold(modId ?? throw new ArgumentNullException(nameof(modId)));
        Holds.Add(hold);
        return hold;
    }

    /// <summary>A hold switched by the Control keys.</summary>
    public static PointerToggle Toggle(string modId)
    {
        // The toggle's hold is also in Holds, so the hold loop in Update sees its Active without a
        // separate step.
        var toggle = new PointerToggle(Hold(modId));
        Toggles.Add(toggle);
        return toggle;
    }

    internal static void Release(PointerHold hold) => Holds.Remove(hold);

    internal static void Release(PointerToggle toggle) => Toggles.Remove(toggle);

    /// <summary>True while some widget holds the pointer and the pointer is on screen.</summary>
    public static bool Shown => _shown;

    /// <summary>Whether the pointer is drawn on this element.</summary>
    internal static bool Draws(HudElement element) => _view is not null && ReferenceEquals(_view.Element, element);

    /// <summary>True on the frame the player pressed the primary mouse button while the pointer is shown.</summary>
    public static bool Pressed => _shown && UnityEngine.Input.GetMouseButtonDown(0);

    /// <summary>True while the primary mouse button is down while the pointer is shown.</summary>
    public static bool Held => _shown && UnityEngine.Input.GetMouseButton(0);

    /// <summary>True on the frame the player released the primary mouse button while the pointer is shown.</summary>
    public static bool Released => _shown && UnityEngine.Input.GetMouseButtonUp(0);

    /// <summary>
    /// Where the pointer is right now, in a widget's local HUD space (its own root's
    /// origin folded in).
    /// </summary>
    public static bool Position(HudElement hud, out float x, out float y)
    {
        x = y = 0f;
        if (!_shown || hud is null)
        {
            return false;
        }

        // The pointer is kept in shared HUD space; taking away the root's origin makes it local to
        // the widget.
        x = _x - hud.Entry.RootX;
        y = _y - hud.Entry.RootY;
        return true;
    }

    /// <summary>
    /// The screen's edges, in a widget's local HUD space, where the pointer may move.
    /// </summary>
    public static bool ScreenBounds(HudElement hud, out float left, out float bottom, out float right, out float top)
    {
        left = bottom = right = top = 0f;
        if (hud is null || !Edges(out left, out bottom, out right, out top))
        {
            return false;
        }

        left -= hud.Entry.RootX;
        right -= hud.Entry.RootX;
        bottom -= hud.Entry.RootY;
        top -= hud.Entry.RootY;
        return true;
    }

    private static bool Edges(out float left, out float bottom, out float right, out float top)
    {
        right = top = 0f;
        // False when the camera or list is missing or the screen's corners do not map to a box of
        // positive size, so callers never clamp to an empty or flipped range.
        return HudScreen.FromViewport(0f, 0f, out left, out bottom)
            && HudScreen.FromViewport(1f, 1f, out right, out top) && right > left && top > bottom;
    }

    /// <summary>True while the pointer is within a widget's own w x h box centred on (x, y) in its HUD space.</summary>
    public static bool Over(HudElement hud, float x, float y, float width, float height)
        => Position(hud, out var px, out var py)
            && Math.Abs(px - x) <= width / 2f && Math.Abs(py - y) <= height / 2f;

    /// <summary>
    /// Unlike Over, this takes a point already in shared HUD space, such as where a press started.
    /// </summary>
    private static bool Within(float px, float py, HudElement hud, float x, float y, float width, float height)
        => Math.Abs(px - hud.Entry.RootX - x) <= width / 2f && Math.Abs(py - hud.Entry.RootY - y) <= height / 2f;

    /// <summary>
    /// True where the player started this press AND let go still on the same box: a drag
    /// that slides off before release does not count. The press has to have started on
    /// that box too, so one that began anywhere else never counts where it releases.
    /// </summary>
    public static bool Clicked(HudElement hud, float x, float y, float width, float height)
        => Released && _pressing && hud is not null && Within(_downX, _downY, hud, x, y, width, height)
            && Over(hud, x, y, width, height);

    /// <summary>True while one press has started on the box and is still in progress, on or off it.</summary>
    public static bool PressedOn(HudElement hud, float x, float y, float width, float height)
        => Held && _pressing && hud is not null && Within(_downX, _downY, hud, x, y, width, height);

    /// <summary>What happened to a button, for <see cref="ButtonSound"/> to play.</summary>
    public enum ButtonSoundKind
    {
        /// <summary>The pointer came onto a button.</summary>
        Hover,

        /// <summary>A release confirmed a button.</summary>
        Click,

        /// <summary>A release on a button that is off.</summary>
        Denied,
    }

    /// <summary>
    /// Plays the sound for a button event, so a widget drawing its own button says what
    /// happened without knowing how it sounds. Set by the host; null plays nothing.
    /// </summary>
    public static Action<ButtonSoundKind>? ButtonSound { get; set; }

    /// <summary>True while the pointer is within the box, sounding its rollover the
    /// first frame it comes onto it.</summary>
    public static bool Hover(HudElement hud, float x, float y, float width, float height)
    {
        if (!Over(hud, x, y, width, height))
        {
            return false;
        }

        // Identifies a box by its element and rounded place and width, but not its height; a box
        // that differs only in height counts as the same box.
        var box = HashCode.Combine(hud, (int)MathF.Round(x), (int)MathF.Round(y), (int)MathF.Round(width));
        _hoverNow.Add(box);
        // _hoverBefore holds the last frame's boxes, so the sound plays on the first frame only. A
        // frame where Hover is not called clears it, and the next call sounds again.
        if (!_hoverBefore.Contains(box))
        {
            ButtonSound?.Invoke(ButtonSoundKind.Hover);
        }

        return true;
    }

    /// <summary>
    /// True where the button was clicked, sounding the confirm or failure as it
    /// resolves, so a caller acts on the result and never sounds for itself.
    /// </summary>
    public static bool Click(HudElement hud, float x, float y, float width, float height, bool enabled = true)
    {
        if (!Clicked(hud, x, y, width, height))
        {
            return false;
        }

        ButtonSound?.Invoke(enabled ? ButtonSoundKind.Click : ButtonSoundKind.Denied);
        // A disabled button still uses up the click and makes the denied sound, but returns false.
        return enabled;
    }

    /// <summary>Puts the pointer at a point in a widget's local HUD space.</summary>
    public static void Place(HudElement hud, float x, float y)
    {
        if (hud is null)
        {
            return;
        }

        _x = x + hud.Entry.RootX;
        _y = y + hud.Entry.RootY;
        // Once placed, Move no longer centres the pointer on first use.
        _placed = true;
    }

    private static ForgeCore.InputLease? _lease;
    private static bool _shown;
    private static bool _placed;
    private static float _x;
    private static float _y;
    private static PointerView? _view;
    private static Vector3 _mouse;
    private static bool _freed;
    private static float _downX;
    private static float _downY;
    private static bool _pressing;
    private static HashSet<int> _hoverNow = [];
    private static HashSet<int> _hoverBefore = [];
    private static ConfigEntry<float>? _speed;

    /// <summary>
    /// How far the pointer moves per unit of the mouse's relative motion, scaled to the
    /// screen's width: 1 moves it by the same share of the screen as the mouse's own
    /// movement. Set on PointerScale; live.
    /// </summary>
    internal static float Speed => (_speed ??= Settings.Bind("EvtaNix.ForgeUI", "Hud",
        "PointerScale", 1f, "How fast the HUD pointer and the wheel's pointer move compared with the mouse: 1 moves it by the same share of the screen as the mouse's own movement (the same as the system cursor); 2 is twice as fast.")).Value;

    private sealed class PointerView : HudWidget
    {
        private HudCanvas? _canvas;

        /// <summary>
        /// Drawn on a canvas with order -100, so it sits over other HUD widgets.
        /// </summary>
        internal override void Build(HudElement hud)
            => _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);

        internal override void Tick(HudElement hud, float now, float dt)
        {
            if (_canvas is null || !_canvas.Begin())
            {
                return;
            }

            if (Position(hud, out var x, out var y))
            {
                var arrow = UIKitSprites.Arrow(ArrowDirection.Up);
                // The shade first, then the arrow itself drawn smaller over it.
                _canvas.Sprite(arrow, x + 6f, y - 10f, 24f, 28f,
                    UIKitColors.Shade, 25f);
                _canvas.Sprite(arrow, x + 6f, y - 10f, 17f, 21f, UIKitColors.Bright,
                    25f);
            }

            _canvas.End();
        }
    }

    /// <summary>
    /// Each frame: feeds the Control keys to every toggle, frees the cursor and places
    /// the pointer while any hold is active in a level, and locks the cursor again once
    /// none is. Returns at once while nothing holds or shows the pointer.
    /// </summary>
    internal static void Update()
    {
        // Nothing to do when no hold exists and the pointer is already off, so idle frames cost
        // nothing.
        if (Toggles.Count == 0 && Holds.Count == 0 && !_shown)
        {
            return;
        }

        var wants = false;
        if (Toggles.Count > 0)
        {
            var down = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
            var press = UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) || UnityEngine.Input.GetKeyDown(KeyCode.RightControl);
            var release = UnityEngine.Input.GetKeyUp(KeyCode.LeftControl) || UnityEngine.Input.GetKeyUp(KeyCode.RightControl);
            foreach (var toggle in Toggles)
            {
                // Toggles run before the holds are read, so a Control press takes effect in the
                // same frame.
                toggle.Update(down, press, release, Frame.UnscaledTime);
            }
        }

        foreach (var hold in Holds)
        {
            wants |= hold.Active;
        }
        if (wants)
        {
            wants = InLevelPlay();
        }

        if (wants)
        {
            // A new lease is taken only when there is none or it was lost, and the same blocked
            // actions are set on each new lease.
            if (_lease is not { IsHeld: true })
            {
                _lease = InputLease.Take("EvtaNix.ForgeUI");
                _lease.Block(Blocked);
            }

            // The view is made once and kept; after that it is only shown or hidden.
            _view ??= Hud.Add(ModIds.Join("EvtaNix.ForgeUI", "Pointer"), new PointerView(), new HudSlot(HudRegion.World, 0, 0f, 0f, 0, 0f));
            Move();
        }
        else if (_shown)
        {
            _lease?.Dispose();
            _lease = null;
            // The cursor is locked again only if this pointer freed it, and only during level
            // play, so menus keep the game's own cursor handling.
            if (_freed)
            {
                _freed = false;
                if (InLevelPlay())
                {
                    if (InputMapper.Current != null)
                    {
                        InputMapper.Current.m_mouseLocked = true;
                    }

                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
        }

        if (_view is not null)
        {
            _view.Visible = wants;
        }

        _shown = wants;
        // A press latches where it started while the pointer is shown, and clears once
        // the button is up.
        if (!wants || !UnityEngine.Input.GetMouseButton(0) && !UnityEngine.Input.GetMouseButtonUp(0))
        {
            _pressing = false;
        }
        else if (UnityEngine.Input.GetMouseButtonDown(0))
        {
            _pressing = true;
            // Taken after Move, so the start point is where the pointer sits on this frame.
            _downX = _x;
            _downY = _y;
        }

        // Hover calls this frame wrote _hoverNow; moving it over lets next frame tell a new hover
        // from one that is still going on.
        (_hoverBefore, _hoverNow) = (_hoverNow, _hoverBefore);
        _hoverNow.Clear();
    }

    /// <summary>
    /// Frees the cursor and places the pointer in HUD space: at the screen's middle the
    /// first time, then by the mouse's relative motion while the cursor was still locked,
    /// and otherwise at the mouse's own position.
    /// </summary>
    private static void Move()
    {
        _freed = true;
        if (InputMapper.Current != null)
        {
            InputMapper.Current.m_mouseLocked = false;
        }

        // Read before confining: on the first frame after a lock the mouse position is not a real
        // place, so the relative motion is used instead.
        var locked = Cursor.lockState == CursorLockMode.Locked;
        Cursor.lockState = CursorLockMode.Confined;
        Cursor.visible = false;
        if (!Edges(out var left, out var bottom, out var right, out var top))
        {
            return;
        }

        if (!_placed)
        {
            _x = (left + right) / 2f;
            _y = (bottom + top) / 2f;
            _placed = true;
        }

        if (locked)
        {
            // Relative motion scaled by this screen's own x extent, so the same amount
            // of movement covers the same fraction of the screen however wide it is.
            var scale = Speed * (right - left) / Math.Max(1, Screen.width);
            _x = Math.Clamp(_x + UnityEngine.Input.GetAxisRaw("Mouse X") * scale, left, right);
            _y = Math.Clamp(_y + UnityEngine.Input.GetAxisRaw("Mouse Y") * scale, bottom, top);
            return;
        }

        var mouse = UnityEngine.Input.mousePosition;
        // An unmoved mouse leaves the pointer where it is, so Place is not overwritten by a stale
        // mouse position.
        if (mouse == _mouse)
        {
            return;
        }

        if (!HudScreen.FromViewport(mouse.x / Math.Max(1, Screen.width),
            mouse.y / Math.Max(1, Screen.height), out var x, out var y))
        {
            return;
        }

        // Stored only after a mapping succeeds, so a failed frame tries again on the next one.
        _mouse = mouse;
        _x = x;
        _y = y;
    }

    private static bool InLevelPlay()
    {
        try
        {
            return GameStateManager.CurrentStateName == eGameStateName.InLevel && !HudFocus.Away;
        }
        catch (Exception ex)
        {
            Plugin.Error(
                "ui-hud-pointer-could-not-read-game",
                $"The HUD pointer could not read the game state: {ex}");
            return false;
        }
    }

    // Game actions kept from the game while the pointer is free.
    private static readonly InputAction[] Blocked =
        [
            InputAction.FocusModeToggle, InputAction.Inventory, InputAction.Customize,
            InputAction.EnterMenuType, InputAction.EnterRundown, InputAction.EnterCorpSelect,
            InputAction.EnterSynchronize, InputAction.EnterGame, InputAction.ModeActionToggle,
            InputAction.EnterNavigationInfo, InputAction.EnterMarkerPlacingMode,
            InputAction.EnterLookPingMode, InputAction.SetPointerPosition,
            InputAction.TrackedPointerMove, InputAction.SelectPrimaryItem,
            InputAction.SelectSecondaryItem, InputAction.SelectTertiaryItem,
            InputAction.SelectQuickItem,
            InputAction.MovePositiveX, InputAction.MoveNegativeX, InputAction.MovePositiveY,
            InputAction.MoveNegativeY, InputAction.Mouse0,
        ];
}
