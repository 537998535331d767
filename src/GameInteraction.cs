using System;
using Harmony = HarmonyLib.Harmony;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using UnityEngine;
using SpriteRenderer = UnityEngine.SpriteRenderer;
using TextMeshPro = TMPro.TextMeshPro;
using TMP_Text = TMPro.TMP_Text;

namespace ForgeUI;

/// <summary>
/// The prompt that is shown when the player is next to something they
/// can act on, with the key to act with and the bar of a timed
/// interaction, and the one-line message shown the same way.
///
/// The two are separate pieces, told apart by their pointers, and each
/// keeps its own style.
/// </summary>
public sealed partial class GameInteraction
{
	/// <summary>
	/// Pointers of the layer and the two pieces, which is how hooks on either piece are told apart.
	/// </summary>
	private nint _layerPointer;
	private nint _promptPointer;
	private nint _messagePointer;
	private PUI_InteractionPrompt _prompt;
	private PUI_InteractionPrompt _message;
	private GameObject _promptObject;
	private GameObject _messageObject;
	private GameObject _promptBarObject;
	private GameObject _messageBarObject;
	private SpriteRenderer _promptBar;
	private SpriteRenderer _messageBar;
	/// <summary>
	/// The bar widths when full, used to turn the bar's current width into a share.
	/// </summary>
	private float _promptBarFull;
	private float _messageBarFull;

	/// <summary>The prompt's text, or "" when there is none.</summary>
	public string Text {get; private set;} = "";

	/// <summary>The key name, as the game gives it.</summary>
	public string Key {get; private set;} = "";

	/// <summary>The bar's share, 0 to 1, of a bar the game is filling up, or -1 when nothing is filling one.</summary>
	public float Progress {get; private set;} = -1f;

	/// <summary>
	/// Whatever the game adds to the prompt for a timed interaction in
	/// progress, or "" when there is nothing.
	/// </summary>
	public string AdditionalText {get; private set;} = "";

	/// <summary>The message's one line: "" when nothing is a message.</summary>
	public string Message {get; private set;} = "";

	/// <summary>The message's style.</summary>
	public InteractionStyle MessageStyle {get; private set;} = InteractionStyle.Message;

	/// <summary>The message's bar, the same thing the prompt's <see cref="Progress"/> is.</summary>
	public float MessageProgress {get; private set;} = -1f;

	internal GameInteraction() {}

	/// <summary>Whether the prompt is showing.</summary>
	public bool Visible {get; private set;}

	/// <summary>The prompt's style.</summary>
	public InteractionStyle Style {get; private set;}

	/// <summary>Whether there is something to act on.</summary>
	public bool Usable {get {return Style == InteractionStyle.Usable;}}

	/// <summary>
	/// Whether the message piece's object is active.
	/// </summary>
	public bool MessageVisible {get; private set;}

	/// <summary>Bumped on every change.</summary>
	public int Version {get; private set;}

	/// <summary>Raised after <see cref="Version"/> is bumped.</summary>
	public event Action Changed;

	/// <summary>The single place that bumps, and so announces.</summary>
	private void Bump()
	{
		// Every change goes through here, so Version and Changed never get out of step.
		Version += 1;

		try {Changed?.Invoke();}
		catch (Exception error) {Plugin.Error("ui-interaction-listener-failed", "An interaction listener failed: " + error);}
	}

	internal void Tick()
	{
		try
		{
			Find();

			// Visibility and bars are polled, since the game shows and hides the pieces without a
			// call this hooks.
			var promptShown = Shown(_promptObject);
			// A hidden piece reports -1 whatever its bar holds.
			var promptBar = promptShown ? Bar(_promptBarObject, _promptBar, _promptBarFull) : -1f;

			var messageShown = Shown(_messageObject);
			var messageBar = messageShown ? Bar(_messageBarObject, _messageBar, _messageBarFull) : -1f;

			// Exact float compares: any change in the bar's width announces.
			var changed = promptShown != Visible || messageShown != MessageVisible || promptBar != Progress || messageBar != MessageProgress;

			// With the prompt gone, so is its extra text.
			if (!promptShown && AdditionalText.Length > 0) {AdditionalText = ""; changed = true;}

			// Texts set by hooks are not touched here; only visibility and bars are.
			if (!changed) return;

			Visible = promptShown;
			Progress = promptBar;

			MessageVisible = messageShown;
			MessageProgress = messageBar;
			Bump();
		}
		catch (Exception error) {Plugin.Error("ui-reading-interaction-prompt-failed", "Reading the interaction prompt failed: " + error);}
	}

	/// <summary>
	/// One of the pair: its object, its bar and the bar's object and
	/// full width, and its pointer, or zero when it is gone.
	/// </summary>
	private static nint Piece(PUI_InteractionPrompt piece, out GameObject shown, out SpriteRenderer bar, out GameObject barShown, out float full)
	{
		shown = null; bar = null; barShown = null; full = 0f;

		// A missing or collected piece gives zero, which matches no hooked instance.
		if (piece == null || piece.WasCollected) return IntPtr.Zero;

		shown = piece.gameObject; bar = piece.m_timer;
		if (bar != null && !bar.WasCollected) barShown = bar.gameObject;
		full = piece.m_timerWidthMax;

		return piece.Pointer;
	}

	/// <summary>Shown, by the object's own active flag.</summary>
	private static bool Shown(GameObject o) => o != null && !o.WasCollected && o.activeSelf;

	/// <summary>A bar's fill against its full width, or -1 when the bar is not there.</summary>
	private static float Bar(GameObject shown, SpriteRenderer bar, float full)
	{
		if (bar == null || bar.WasCollected) return -1f;

		// The bar's current width against its full width, with whether the bar object itself
		// shows.
		return InteractionReading.Fill(Shown(shown), bar.size.x, full);
	}

	/// <summary>The prompt's text and key, or the message's text when the piece is the message.</summary>
	private void Prompt(PUI_InteractionPrompt piece, string header, string button)
	{
		// Find runs first so the pointers compared below belong to the current pieces.
		Find();

		var pointer = piece.Pointer;

		if (pointer == _promptPointer)
		{
			if (Text == header && Key == button) return;

			Text = header; Key = button; Bump(); return;
		}

		// A prompt call on the message piece becomes one line, with the key after a space only
		// when there is one.
		if (pointer == _messagePointer) MessageText(button.Length > 0 ? header + " " + button : header);
	}

	/// <summary>SetMessage's, whichever of the two overloads it came in.</summary>
	private void MessageText(string text)
	{
		// Equal text announces nothing.
		if (Message == text) return;

		Message = text; Bump();
	}
	/// <summary>The message from the game's character buffer, taken only when it differs.</summary>
	private void MessageText(TenCC.Utils.CharBuffer buffer)
	{
		var chars = buffer?.m_chars;

		// The buffer's length is capped to its array, and a null buffer or array reads as "".
		var length = chars == null ? 0 : Math.Min(buffer.m_length, chars.Length);

		// Compares in place first, so an unchanged buffer allocates no string.
		if (length == Message.Length)
		{
			var same = true;
			for (var i = 0; i < length && same; i += 1) same = chars[i] == Message[i];
			if (same) return;
		}

		var text = new char[length];
		for (var i = 0; i < length; i += 1) text[i] = chars[i];

		Message = new string(text); Bump();
	}

	/// <summary>The prompt's text and key.</summary>
	[PatchGroup(PatchGroup.Interaction)]
	[HarmonyPatch(typeof(PUI_InteractionPrompt), nameof(PUI_InteractionPrompt.SetPrompt), typeof(string), typeof(string))]
	private static class PromptText
	{
		/// <summary>
		/// Nulls become "" before comparing with the held texts.
		/// </summary>
		private static void Postfix(PUI_InteractionPrompt __instance, string header, string button) => UIKit.Interaction.Prompt(__instance, header ?? "", button ?? "");
	}

	/// <summary>The message, given as a string.</summary>
	[PatchGroup(PatchGroup.Interaction)]
	[HarmonyPatch(typeof(PUI_InteractionPrompt), nameof(PUI_InteractionPrompt.SetMessage), typeof(string))]
	private static class MessageString
	{
		private static void Postfix(PUI_InteractionPrompt __instance, string message)
		{
			var interaction = UIKit.Interaction; interaction.Find();
			// Only the message piece counts; the same call on the prompt piece is ignored.
			if (__instance.Pointer == interaction._messagePointer) interaction.MessageText(message ?? "");
		}
	}

	/// <summary>The message, given as a character buffer.</summary>
	[PatchGroup(PatchGroup.Interaction)]
	[HarmonyPatch(typeof(PUI_InteractionPrompt), nameof(PUI_InteractionPrompt.SetMessage), typeof(TenCC.Utils.CharBuffer))]
	private static class MessageBuffer
	{
		private static void Postfix(PUI_InteractionPrompt __instance, TenCC.Utils.CharBuffer buffer)
		{
			var interaction = UIKit.Interaction; interaction.Find();
			if (__instance.Pointer == interaction._messagePointer) interaction.MessageText(buffer);
		}
	}

	/// <summary>The style of either piece.</summary>
	[PatchGroup(PatchGroup.Interaction)]
	[HarmonyPatch(typeof(PUI_InteractionPrompt), nameof(PUI_InteractionPrompt.SetStyle))]
	private static class StyleSet
	{
		private static void Postfix(PUI_InteractionPrompt __instance, ePUIMessageStyle style)
		{
			var interaction = UIKit.Interaction; interaction.Find();

			// The style is mapped once, then stored on whichever piece the pointer matches.
			var value = InteractionReading.Style((int)style); var pointer = __instance.Pointer;

			if (pointer == interaction._promptPointer && interaction.Style != value) {interaction.Style = value; interaction.Bump();}
			else if (pointer == interaction._messagePointer && interaction.MessageStyle != value) {interaction.MessageStyle = value; interaction.Bump();}
		}
	}

	/// <summary>The extra text the game gives for a timed interaction in progress.</summary>
	[PatchGroup(PatchGroup.Interaction)]
	[HarmonyPatch(typeof(Interact_Timed), nameof(Interact_Timed.GetAdditionalInteractionInfo))]
	private static class Additional
	{
		private static void Postfix(string __result)
		{
			// A null result is read as "", so it clears the text like an empty one.
			var interaction = UIKit.Interaction; if (__result == null) __result = "";
			if (interaction.AdditionalText == __result) return;

			interaction.AdditionalText = __result; interaction.Bump();
		}
	}
}
