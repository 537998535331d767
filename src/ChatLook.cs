/*
 * Sizes, colours and idle timing that ChatDock and ChatSkin read for the game's chat box, each
 * with a default.
 */
using UnityEngine;

namespace ForgeUI;

	/// <summary>Numbers a service may set for the game's chat box.</summary>
	public sealed class ChatLook {
		public float TextPx { get; set; } = 18f;
		public float InputPx { get; set; } = 19f;
		public Color Text { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.88f);
		public Color Alert { get; set; } = UIKitColors.Orange;
		public Color Input { get; set; } = UIKitColors.Bright;
		public Color Caret { get; set; } = UIKitColors.Cockpit;
		/// <summary>
		/// IdleLines sets the idle ceiling's rows; IdleSeconds and IdleOpacity feed
		/// ChatDockMath.IdleAlpha.
		/// </summary>
		public int IdleLines { get; set; } = 3;
		public float IdleSeconds { get; set; } = 10f;
		public float IdleOpacity { get; set; } = 0.85f;
	}
