/*
 * Draws, each frame, a skewed health bar above each tracked enemy that is in sight, within the
 * style's range and near the screen. Build creates the canvas once. Tick asks
 * EnemyHealthBars.Prepare for the style, clip transform and eye position, then walks every slot of
 * the shared EnemyBarBook. It filters each slot, maps its anchor to HUD coordinates and hands it
 * to DrawBar. When bars are switched off, an empty Begin–End pass runs once, guarded by _drawn.
 */
using System;
using Enemies;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One frame's work of the enemy health bars: a skewed plate over each tracked enemy in range,
/// filling from the left, with a trail of recent damage from <see cref="EnemyBarBook"/> that
/// can flash white.
/// </summary>
internal sealed class EnemyBarsView : HudWidget
{
    /// <summary>
    /// Plate size in HUD units. Lean is the skew passed to every Skew call, so the plate, fill and
    /// trail all slant alike.
    /// </summary>
    private const float Width = 56f;
    private const float Height = 3f;
    private const float Lean = 2f;

    private HudCanvas? _canvas;
    /// <summary>
    /// Whether the canvas holds bars from an earlier frame. It lets the off paths issue a single
    /// empty Begin–End pass instead of one on every frame.
    /// </summary>
    private bool _drawn;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null)
        {
            return;
        }

        if (!EnemyHealthBars.Prepare(now, dt, out EnemyHealthBarStyle style, out ClipTransform clip, out Vector3 eye))
        {
            if (_drawn && _canvas.Begin())
            {
                _canvas.End();
                _drawn = false;
            }

            return;
        }

        // A HUD half-width of zero or less leaves nothing to map onto, and style.Bars off hides
        // the bars even though Prepare succeeded.
        if (hud.HalfWidth <= 0f || !style.Bars)
        {
            if (_drawn && _canvas.Begin())
            {
                _canvas.End();
                _drawn = false;
            }

            return;
        }

        if (!_canvas.Begin())
        {
            return;
        }

        // This is set before the loop, so a frame where no bar passes the filters still counts as
        // drawn and is cleared later.
        _drawn = true;

        EnemyBarBook book = EnemyHealthBars.Book;
        float halfWidth = hud.HalfWidth;
        float halfHeight = hud.HalfHeight;
        float range = style.Range;
        // Distances are compared squared to avoid a square root per enemy; for example, a range of
        // 30 gives 900.
        float rangeSqr = range * range;

        for (int i = 0; i < EnemyBarBook.Capacity; i++)
        {
            // Taken by reference, so the Bar struct is not copied for each of the Capacity slots.
            ref EnemyBarBook.Bar bar = ref book.Bars[i];

            if (!bar.Used || !bar.InSight || !EnemyHealthBars.Tracked(i))
            {
                continue;
            }

            Vector3 anchor = EnemyHealthBars.Anchor(i);
            float dx = anchor.x - eye.x, dy = anchor.y - eye.y, dz = anchor.z - eye.z;
            if ((dx * dx) + (dy * dy) + (dz * dz) > rangeSqr)
            {
                continue;
            }

            if (!clip.ToViewport(anchor.x, anchor.y, anchor.z, out float vx, out float vy))
            {
                continue;
            }

            // A small margin past the frame's edge, and no more.
            if (vx < -0.05f || vx > 1.05f || vy < -0.05f || vy > 1.05f)
            {
                continue;
            }

            (float anchorX, float anchorY) = ScreenMath.ViewportToHud(vx, vy, halfWidth, halfHeight);

            // The null-forgiving operator is sound because Tick returned early when _canvas was
            // null. Alpha comes from the book, using style.Linger.
            DrawBar(_canvas!, in bar, anchorX, anchorY, EnemyBarBook.Alpha(in bar, now, style.Linger), now);
        }

        _canvas.End();
    }

    private static void DrawBar(HudCanvas canvas, in EnemyBarBook.Bar bar, float x, float y, float alpha, float now)
    {
        // Bars faded to almost nothing are skipped entirely.
        if (alpha <= 0.003f)
        {
            return;
        }

        // Skew takes a centre x, so the left edge is kept to place the fill and trail from it.
        float left = x - (Width * 0.5f);

        // The empty plate first: a faint wash over its whole length, so the bar's room is there
        // even at zero.
        canvas.Skew(x, y, Width, Height, Lean, UIKitColors.Faded(UIKitColors.Cockpit, 0.16f * alpha));

        float f = bar.Fraction;

        if (f > 0f)
        {
            // Below a quarter the fill turns amber. For example, f = 0.2 draws an amber strip 11.2
            // wide, centred at left + 5.6.
            Color fill = f < 0.25f ? UIKitColors.Amber : UIKitColors.Cockpit;
            canvas.Skew(left + (Width * f * 0.5f), y, Width * f, Height, Lean,
                UIKitColors.Faded(fill, 0.78f * alpha));
        }

        float trail = bar.Trail.Trail;

        // The trail is drawn only where it exceeds the current fraction by more than 0.002, which
        // is the damage not yet caught up.
        if (trail > f + 0.002f)
        {
            bool white = EnemyBarBook.Flashing(in bar, now);
            Color edge = white
                ? UIKitColors.Faded(UIKitColors.Bright, 0.95f * alpha)
                : UIKitColors.Faded(UIKitColors.Orange, 0.7f * alpha);
            // The trail spans from f to trail. With f = 0.5 and trail = 0.75 it is 14 wide and
            // centred at left + 35. While flashing it is white and one unit taller.
            canvas.Skew(
                left + (Width * (f + trail) * 0.5f), y, Width * (trail - f), Height + (white ? 1f : 0f), Lean, edge);
        }
    }
}
