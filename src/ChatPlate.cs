using ForgeCore;
using TMPro;
using UnityEngine;

namespace ForgeUI;

	/// <summary>
	/// The plate behind the chat window. It wraps the box the chat earned
	/// rather than painting where the chat happened to sit.
	/// </summary>
	internal sealed class ChatPlate : HudWidget {
		private HudCanvas _canvas;

		internal override void Build(HudElement hud) {
			_canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
		}

		internal override void Tick(HudElement hud, float now, float dt) {
			if (_canvas == null || !_canvas.Begin()) return;
			float alpha = ChatDock.Alpha;
			if (alpha > 0.01f && ChatDock.Plate is HudBox box) {
				float px = _canvas.Unit;
				Color hue = ChatDock.Accent;
				// Coordinates are turned into offsets from the screen centre, which is how the
				// canvas expects positions.
				float cx = (box.Left + box.Right) / 2f - HudScreen.CentreX;
				float cy = (box.Bottom + box.Top) / 2f - HudScreen.CentreY;
				float bottom = box.Bottom - HudScreen.CentreY;
				float radius = 12f * px;
				_canvas.Plate(cx, cy, box.Width, box.Height, radius,
					UIKitColors.Faded(UIKitColors.Plate, 0.8f * alpha));
				// The input band is capped at the box height less 4 units, so the band never draws
				// past the plate.
				float band = System.Math.Min(box.Height - 4f * px,
					10f + ChatDock.Band - 2.5f);
				_canvas.Rect(cx, bottom + band / 2f + px, box.Width - 4f * px,
					band - 2f * px, UIKitColors.Faded(hue, 0.16f * alpha));
				_canvas.Rect(cx, bottom + band, box.Width - 24f * px, px,
					UIKitColors.Faded(hue, 0.55f * alpha));
				_canvas.Frame(cx, cy, box.Width, box.Height, radius,
					UIKitColors.Faded(UIKitColors.Bright, 0.95f * alpha));
				_canvas.Rect(cx - box.Width / 2f + 6.5f * px, cy,
					3f * px, box.Height - 12f * px,
					UIKitColors.Faded(hue, 0.95f * alpha));
			} else if (ChatDock.Idle is HudBox idle) {
				Idle(idle, ChatDock.IdleAlpha, ChatDock.Accent);
			}
			_canvas.End();
		}

		private void Idle(HudBox box, float alpha, Color accent) {
			float px = _canvas.Unit;
			float top = box.Top - 5f;
			// The idle panel begins above the input band, so it covers only the message lines.
			float bottom = box.Bottom + 10f + ChatDock.Band - 4f * px;
			// The panel is skipped when less than 4 units of height remain.
			if (top - bottom < 4f * px) return;
			float cy = (top + bottom) / 2f - HudScreen.CentreY;
			// Five steps rather than one slab, so the panel dissolves instead
			// of ending at a seam that decides where the idle ends.
			const int steps = 5;
			float cx = box.Left - HudScreen.CentreX;
			for (int i = 0; i < steps; i++) {
				// Each step is narrower than the last (widths of 5/5, 4/5, ... 1/5) and
				// left-aligned, so overlapping alpha is strongest on the left.
				float width = box.Width * (steps - i) / (float) steps;
				_canvas.Rect(cx + width / 2f, cy, width, top - bottom,
					UIKitColors.Faded(UIKitColors.Plate, 0.14f * alpha));
			}
			_canvas.Rect(cx + 3.5f * px, cy, 2f * px, top - bottom,
				UIKitColors.Faded(accent, 0.7f * alpha));
		}
}
