using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The damage numbers, the hit marker and the kill marks, built once for <see cref="HitFeedbacks"/>
/// and drawn from its <see cref="HitFeedbackBook"/>.
/// </summary>
internal sealed class HitFeedbackView : HudWidget
{
	private HudCanvas? _canvas;
	private bool _drawn;

	internal override void Build(HudElement hud)
	{
		_canvas = new HudCanvas(hud, -100, -50, -5, -20);
	}

	internal override void Tick(HudElement hud, float now, float dt)
	{
		if (_canvas == null) return;
		var style = HitFeedbacks.Live;
		var book = HitFeedbacks.Book;
		book.Tick(now);
		// Without a style nothing is drawn; one empty Begin/End clears what the last frame left, and
		// _drawn keeps that to one frame.
		if (style == null || hud.HalfWidth <= 0f)
		{
			if (_drawn && _canvas.Begin()) { _canvas.End(); _drawn = false; }
			return;
		}
		if (!_canvas.Begin()) return;
		_drawn = true;
		// Without a world view, world numbers and kill marks have no place and are skipped.
		var world = WorldView.Read(out var clip, out _);
		float hw = hud.HalfWidth, hh = hud.HalfHeight;

		if (style.Numbers)
		{
			var numbers = book.Numbers;
			foreach (ref readonly var n in numbers.Items)
			{
				if (!n.Used) continue;
				float x = n.X, y = n.Y;
				if (n.World && !(world && Project(in clip, n.X, n.Y, n.Z, hw, hh, out x, out y))) continue;
				numbers.Motion(in n, now, out var rise, out var fade);
				var colour = n.Kind == HitKind.Kill ? style.KillColour : n.Kind == HitKind.Critical ? style.CriticalColour : style.NumberColour;
				// A critical or a kill reads bold; every number rises by Rise and fades out over its seconds.
				_canvas.Text(NumberText.Damage(n.Amount), x, y + rise * style.Rise, style.NumberPx,
					UIKitColors.Faded(colour, 1 - fade), HudAlign.Centre, n.Kind != HitKind.Hit);
			}
		}

		if (style.KillMark && world)
			foreach (var mark in book.Marks)
			{
				if (!mark.Used || !Project(in clip, mark.X, mark.Y, mark.Z, hw, hh, out var x, out var y)) continue;
				DrawKill(_canvas, x, y, Ease.Clamp01((now - mark.Born) / HitFeedbackBook.KillMarkSeconds), style.KillColour);
			}

		var sinceKill = now - book.LastKill;
		if (style.KillConfirm && sinceKill < HitFeedbackBook.ConfirmSeconds)
			DrawConfirm(_canvas, sinceKill / HitFeedbackBook.ConfirmSeconds, style.KillColour);

		// The progress runs past 1 once the pulse is over, and is infinite before the first one.
		var pulse = book.PulseProgress(now);
		if (style.HitMarker && pulse >= 0f && pulse < 1f) DrawMarker(_canvas, book.PulseKind, pulse, style);

		_canvas.End();
	}

	// A world point to HUD pixels; false when it is off screen.
	private static bool Project(in ClipTransform clip, float wx, float wy, float wz, float hw, float hh, out float x, out float y)
	{
		x = y = 0;
		if (!clip.ToViewport(wx, wy, wz, out var vx, out var vy)) return false;
		// A margin of 5% past each edge keeps numbers whose hit is only just off screen.
		if (vx < -0.05f || vx > 1.05f || vy < -0.05f || vy > 1.05f) return false;
		(x, y) = ScreenMath.ViewportToHud(vx, vy, hw, hh);
		return true;
	}

	// A kill mark: a shrinking diamond, bright first, then fading in the kill colour.
	private static void DrawKill(HudCanvas c, float x, float y, float t, Color kill)
	{
		// The radius shrinks from 11 px at t = 0 to 4.4 px at t = 1, and the mark stays bright for
		// the first fifth of t.
		float r = 11f * (1 - .6f * Ease.InCubic(t));
		var col = t < .2f ? UIKitColors.Faded(UIKitColors.Bright, .9f) : UIKitColors.Faded(kill, .75f * (1 - t));
		c.Line(x, y + r, x + r, y, 1.5f, col); c.Line(x + r, y, x, y - r, 1.5f, col);
		c.Line(x, y - r, x - r, y, 1.5f, col); c.Line(x - r, y, x, y + r, 1.5f, col);
		c.Sprite(UIKitSprites.Pixel, x, y, 3f, 3f, col, 45f);
	}

	// The X beside the numbers when an enemy goes down.
	private static void DrawConfirm(HudCanvas c, float t, Color kill)
	{
		var col = UIKitColors.Faded(kill, .85f * (1 - Ease.InCubic(t)));
		c.Line(22.5f, 9.5f, 31.5f, 18.5f, 1.5f, col); c.Line(20.5f, 18.5f, 29.5f, 9.5f, 1.5f, col);
	}

	// The crosshair marker, four diagonal strokes around the centre in the style's colours:
	// a kill opens wider and bolder.
	private static void DrawMarker(HudCanvas c, HitKind kind, float t, HitFeedbackStyle style)
	{
		bool kill = kind == HitKind.Kill;
		var col = kind == HitKind.Critical ? style.CriticalColour : kill ? style.KillColour : style.MarkerColour;
		col = UIKitColors.Faded(col, 1 - Ease.InCubic(t));
		// A hit's strokes start 9 px out and grow to 14 px, each 9 px long. A kill's start 12 px
		// out and grow to 22 px, each 13 px long.
		var near = (kill ? 12f : 9f) + Ease.OutCubic(t) * (kill ? 10f : 5f);
		var far = near + (kill ? 13f : 9f);
		for (int i = 0; i < 4; i++)
		{
			// The two low bits of i pick the four diagonal quadrants, and 0.70710677 is sin 45°.
			float sx = (i & 1) == 0 ? -1 : 1, sy = (i & 2) == 0 ? -1 : 1;
			c.Line(sx * near * 0.70710677f, sy * near * 0.70710677f, sx * far * 0.70710677f, sy * far * 0.70710677f, kill ? 3f : 2f, col);
		}
	}
}
