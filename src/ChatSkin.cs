/*
 * Puts a ChatLook on the game's chat log. It swaps font, size, colour and width on the line and
 * input texts, tints the caret suffix, and turns off the non-text renderers. The first time it
 * touches anything, it records the original in a dictionary keyed by native pointer. Restore uses
 * those records to give everything back and then clears them. Fade scales the tracked lines'
 * alphas and remembers the alpha the game itself set.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ForgeUI;

	/// <summary>
	/// Paints the game's chat box with the kit's type and colour.
	/// </summary>
	internal static class ChatSkin {
		/// <summary>
		/// True from Apply until Restore.
		/// </summary>
		internal static bool On { get { return _look != null; } }

		private static readonly Dictionary<nint, TextWas> Texts = new();
		private static readonly Dictionary<nint, Renderer> Off = new();
		private static readonly Dictionary<nint, LineWas> Lines = new();
		private static readonly List<AlphaWas> Alphas = new();

		/// <summary>
		/// Game is the alpha the game last set, and Wrote is what Fade last wrote. A mismatch
		/// between Wrote and the drawn alpha means the game changed it.
		/// </summary>
		private struct AlphaWas {
			internal TextMeshPro Text;
			internal Renderer Renderer;
			internal GameObject Object;
			internal float Game;
			internal float Wrote;
		}

		private struct LineWas {
			internal PUI_GameEventLog_Item Item;
			internal Color In, Out, Event, Alert, Positive;
		}

		/// <summary>
		/// The fitted fields are only meaningful once Fitted is true.
		/// </summary>
		private struct TextWas {
			internal TextMeshPro Text;
			internal TMP_FontAsset Font;
			internal Material Material;
			internal float Size;
			internal FontStyles Style;
			internal Color Colour;
			internal bool Coloured;
			internal bool Fitted;
			internal Vector2 SizeDelta;
			internal Vector3 Position;
			internal TextOverflowModes Overflow;
			internal bool Wrapping;
		}

		/// <summary>
		/// Records only renderers it actually turns off, so Restore never turns on one the game had
		/// off.
		/// </summary>
		private static void TurnOff(Renderer renderer) {
			if (renderer == null || renderer.WasCollected || !renderer.enabled) return;
			renderer.enabled = false;
			Off[renderer.Pointer] = renderer;
		}

		private static float Size(float px, float scale, float line) {
			return ChatDockMath.TextSize(Hud.FontSize, px, scale, line);
		}

		/// <summary>
		/// The first call for a text records its originals; later calls reuse that record, and
		/// Coloured keeps the first call's choice. With no kit faces, the game face and game
		/// material are used.
		/// </summary>
		private static void Skin(TextMeshPro text, float size, Color? colour,
			bool bold, float? right) {
			if (text == null || text.WasCollected) return;
			var key = text.Pointer;
			if (!Texts.TryGetValue(key, out TextWas was)) {
				was = new TextWas {
					Text = text,
					Font = text.font,
					Material = text.fontSharedMaterial,
					Size = text.fontSize,
					Style = text.fontStyle,
					Colour = text.color,
					Coloured = colour.HasValue,
				};
				Texts[key] = was;
			}
			UIKitFonts.Set kit = Hud.KitFaces;
			TMP_FontAsset asset = kit == null ? Hud.GameFace
				: bold ? kit.Bold : kit.Regular;
			if (asset != null && text.font != asset) {
				text.font = asset;
				text.fontSharedMaterial = kit == null
					? Hud.GameMaterial ?? asset.material : asset.material;
			}
			if (text.fontStyle != FontStyles.Normal) text.fontStyle = FontStyles.Normal;
			if (size > 0f && System.Math.Abs(text.fontSize - size) > 0.01f)
				text.fontSize = size;
			if (colour is Color c) {
				Color now = text.color;
				// Skips when the hue already matches, so the alpha is not multiplied by c.a again
				// on every call.
				if (now.r != c.r || now.g != c.g || now.b != c.b)
					text.color = new Color(c.r, c.g, c.b, now.a * c.a);
			}
			if (right is float edge) Fit(text, key, ref was, edge);
		}

		/// <summary>
		/// Works only on left-aligned texts. It converts the HUD right edge into the text's local
		/// width by measuring how many HUD units 100 local units span. Example: left 100, right 400
		/// and a span of 50 give a width of 300 × 100 / 50 = 600.
		/// </summary>
		private static void Fit(TextMeshPro text, nint key, ref TextWas was,
			float right) {
			if (text.horizontalAlignment != HorizontalAlignmentOptions.Left) return;
			RectTransform rect = text.rectTransform;
			Rect local = rect.rect;
			if (!ChatDock.ToHud(rect.TransformPoint(
						new Vector3(local.xMin, 0f, 0f)), out float left, out _)
					|| !ChatDock.ToHud(rect.TransformPoint(
						new Vector3(local.xMin + 100f, 0f, 0f)),
						out float left100, out _)) return;
			float span = left100 - left;
			if (span < 0.01f) return;
			float width = System.Math.Max(0f, (right - left) * 100f / span);
			// Already the right width, with ellipsis on and wrapping off: nothing to change.
			if (System.Math.Abs(local.width - width) < 0.5f
					&& text.overflowMode == TextOverflowModes.Ellipsis
					&& !text.enableWordWrapping) return;
			// Originals are saved once, before the first change, so Restore brings back the game's
			// own layout.
			if (!was.Fitted) {
				was.Fitted = true;
				was.SizeDelta = rect.sizeDelta;
				was.Position = rect.localPosition;
				was.Overflow = text.overflowMode;
				was.Wrapping = text.enableWordWrapping;
				Texts[key] = was;
			}
			float grow = width - local.width;
			rect.sizeDelta += new Vector2(grow, 0f);
			// Growing sizeDelta widens the rect around its pivot. Shifting by pivot × grow along
			// its rotation keeps the left edge in place.
			rect.localPosition += rect.localRotation
				* new Vector3(rect.pivot.x * grow * rect.localScale.x, 0f, 0f);
			if (text.overflowMode != TextOverflowModes.Ellipsis)
				text.overflowMode = TextOverflowModes.Ellipsis;
			if (text.enableWordWrapping) text.enableWordWrapping = false;
		}

		/// <summary>
		/// Skips texts already tracked, by scanning the list for a matching pointer. A new entry
		/// starts with Game and Wrote both at the current alpha.
		/// </summary>
		private static void Track(TextMeshPro text) {
			var p = text.Pointer;
			for (int i = 0; i < Alphas.Count; i++)
				if (Alphas[i].Text.Pointer == p) return;
			float alpha = text.color.a;
			Alphas.Add(new AlphaWas {
				Text = text,
				Renderer = text.renderer,
				Object = text.gameObject,
				Game = alpha,
				Wrote = alpha,
			});
		}

		/// <summary>
		/// Puts <paramref name="look"/> on the log's lines and input row. It is called again as
		/// lines come, so each new line is skinned and tracked for the idle fade; a new log or a
		/// new look first gives everything back to the game's own. <paramref name="scale"/> turns
		/// the kit's text units into the chat text's own; <paramref name="line"/> and
		/// <paramref name="row"/> are a log line and the input row in those units, and
		/// <paramref name="right"/> is the HUD edge the texts are fitted to.
		/// </summary>
		internal static void Apply(PUI_GameEventLog log, ChatLook look, float scale, float line,
			float row, float right) {
			if ((_log != null && _log.Pointer != log.Pointer)
					|| (_look != null && !ReferenceEquals(_look, look)))
				Restore();
			_log = log;
			_look = look;
			// The game's suffix is kept once, so the caret is always coloured from the original.
			if (_caretWas == null && log.m_blinkSuffix != null) {
				_caretWas = log.m_blinkSuffix;
				log.m_blinkSuffix = UIKitColors.Tint(_caretWas, look.Caret);
			}
			// Example: input uses the row height rather than the line height, so its text can size
			// differently from the log lines.
			float size = Size(look.TextPx, scale, line);
			Il2CppSystem.Collections.Generic.List<PUI_GameEventLog_Item> items = log.m_logItems;
			if (items != null) {
				for (int i = 0; i < items.Count; i++) {
					PUI_GameEventLog_Item item = items[i];
					if (item == null || item.WasCollected) continue;
					Recolour(item, look);
					TextMeshPro text = item.m_text;
					if (text == null || text.WasCollected) continue;
					// Recolour has set the line's colour, alert or not, so Skin leaves it.
					Skin(text, size, null, false, right);
					Track(text);
				}
			}
			Skin(log.m_inputText, Size(look.InputPx, scale, row), look.Input, true, right);
			// The kit draws its own plate, so the game's backing behind the text goes.
			foreach (Renderer renderer in log.GetComponentsInChildren<Renderer>(true))
				if (renderer.GetComponent<TextMeshPro>() == null) TurnOff(renderer);
		}

		/// <summary>
		/// Walks backward so dead entries can be removed without skipping any. Example: a game
		/// alpha of 0.8 and a factor of 0.5 write 0.4. The next call still finds 0.4, so Game stays
		/// 0.8. Returns 0 when no tracked text is drawn.
		/// </summary>
		internal static float Fade(float factor) {
			float strongest = 0f;
			for (int i = Alphas.Count - 1; i >= 0; i--) {
				AlphaWas was = Alphas[i];
				TextMeshPro text = was.Text;
				if (text == null || text.WasCollected) {
					Alphas.RemoveAt(i);
					continue;
				}
				Color now = text.color;
				if (System.Math.Abs(now.a - was.Wrote) > 0.0001f) was.Game = now.a;
				float alpha = was.Game * factor;
				if (System.Math.Abs(now.a - alpha) > 0.0001f)
					text.color = new Color(now.r, now.g, now.b, alpha);
				was.Wrote = alpha;
				Alphas[i] = was;
				if (alpha > strongest && was.Renderer != null
						&& !was.Renderer.WasCollected && was.Renderer.enabled
						&& was.Object.activeInHierarchy)
					strongest = alpha;
			}
			return strongest;
		}

		/// <summary>
		/// Recolours each item only once. The line counts as an alert if its drawn colour matches
		/// the original alert colour within 0.01 on each channel.
		/// </summary>
		private static void Recolour(PUI_GameEventLog_Item item, ChatLook look) {
			var key = item.Pointer;
			if (Lines.ContainsKey(key)) return;
			Lines[key] = new LineWas {
				Item = item,
				In = item.m_colorChatMsgIn,
				Out = item.m_colorChatMsgOut,
				Event = item.m_colorGameEvent,
				Alert = item.m_colorAlert,
				Positive = item.m_colorPositivePop,
			};
			item.m_colorChatMsgIn = item.m_colorChatMsgOut =
				item.m_colorGameEvent = item.m_colorPositivePop = look.Text;
			item.m_colorAlert = look.Alert;
			TextMeshPro text = item.m_text;
			if (text == null || text.WasCollected) return;
			Color drawn = text.color;
			Color colour = Same(drawn, Lines[key].Alert) ? look.Alert : look.Text;
			text.color = new Color(colour.r, colour.g, colour.b, drawn.a);
		}

		/// <summary>
		/// Compares colour channels only, ignoring alpha.
		/// </summary>
		private static bool Same(Color a, Color b) {
			return System.Math.Abs(a.r - b.r) < 0.01f
				&& System.Math.Abs(a.g - b.g) < 0.01f
				&& System.Math.Abs(a.b - b.b) < 0.01f;
		}

		/// <summary>
		/// Returns early when there is nothing to undo.
		/// </summary>
		internal static void Restore() {
			if (_look == null && Texts.Count == 0 && Off.Count == 0
					&& Lines.Count == 0 && Alphas.Count == 0) return;
			// Gives each tracked line its game alpha back before the list is dropped.
			Fade(1f);
			Alphas.Clear();
			foreach (Renderer renderer in Off.Values)
				if (renderer != null && !renderer.WasCollected) renderer.enabled = true;
			Off.Clear();
			foreach (LineWas was in Lines.Values) {
				PUI_GameEventLog_Item item = was.Item;
				if (item == null || item.WasCollected) continue;
				TextMeshPro text = item.m_text;
				if (text != null && !text.WasCollected) {
					Color drawn = text.color;
					// This runs before the palette fields are restored, so m_colorAlert still
					// holds look.Alert, which marks a line as an alert.
					Color colour = Same(drawn, item.m_colorAlert) ? was.Alert : was.In;
					text.color = new Color(colour.r, colour.g, colour.b, drawn.a);
				}
				item.m_colorChatMsgIn = was.In;
				item.m_colorChatMsgOut = was.Out;
				item.m_colorGameEvent = was.Event;
				item.m_colorAlert = was.Alert;
				item.m_colorPositivePop = was.Positive;
			}
			Lines.Clear();
			foreach (TextWas was in Texts.Values) {
				TextMeshPro text = was.Text;
				if (text == null || text.WasCollected) continue;
				text.font = was.Font;
				text.fontSharedMaterial = was.Material;
				text.fontSize = was.Size;
				text.fontStyle = was.Style;
				if (was.Fitted) {
					RectTransform rect = text.rectTransform;
					rect.sizeDelta = was.SizeDelta;
					rect.localPosition = was.Position;
					text.overflowMode = was.Overflow;
					text.enableWordWrapping = was.Wrapping;
				}
				if (was.Coloured) {
					Color a = text.color;
					text.color = new Color(was.Colour.r, was.Colour.g,
						was.Colour.b, a.a);
				}
			}
			Texts.Clear();
			// The original suffix is put back only if the log still exists.
			if (_log != null && !_log.WasCollected && _caretWas != null)
				_log.m_blinkSuffix = _caretWas;
			_caretWas = null;
			_log = null;
			_look = null;
		}

		private static PUI_GameEventLog _log;
		/// <summary>
		/// Game's caret suffix before tinting, kept so repeated Apply calls tint from the original.
		/// </summary>
		private static string _caretWas;
		private static ChatLook _look;
}
