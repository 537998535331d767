using System;
using TextMeshPro = TMPro.TextMeshPro;
using TMP_Text = TMPro.TMP_Text;
using Time = UnityEngine.Time;

namespace ForgeUI;

/// <summary>
/// The subtitles the game puts on the screen — one at a time, with
/// how long each stays up.
/// </summary>
public sealed class GameSubtitles
{
	/// Who is speaking, or "" when nobody is.
	public string Speaker {get; private set;} = "";
	/// <summary>
	/// The line's text; "" when no line was given.
	/// </summary>
	public string Text {get; private set;} = "";

	internal GameSubtitles() {}

	/// <summary>Whether there is a line, which lasts until <see cref="Until"/> and no more.</summary>
	public bool Visible {get {return Text.Length > 0 && Time.time < Until;}}

	/// <summary>When the current line ends.</summary>
	public float Until {get; private set;}

	public int Version {get; private set;}

	public event Action Changed;

	/// <summary>
	/// Records a line and its speaker, read from the subtitles' header,
	/// and when it ends: at least half a second a line.
	/// </summary>
	private void Show(PUI_Subtitles subtitles, string text, float seconds, int lines)
	{
		// A null line reads as "", which Visible treats as no line.
		if (text == null) text = "";

		// A failed speaker read leaves "" and the line is still taken.
		var speaker = ""; try {speaker = subtitles.m_header != null ? subtitles.m_header.text ?? "" : "";} catch (Exception error) {Plugin.Error("ui-subtitle-speaker-could-not-be-read", "The subtitle speaker could not be read: " + error);}

		// At least half a second per line: 2 s over 3 lines lasts 6 s, and 0.2 s for one line
		// lasts 0.5 s.
		Until = Time.time + Math.Max(0.5f, seconds) * Math.Max(1, lines);

		// The end time is renewed even when the line is the same, without announcing.
		if (Text == text && Speaker == speaker) return;

		Text = text; Speaker = speaker;

		Version += 1;
		try {Changed?.Invoke();} catch (Exception error) {Plugin.Error("ui-subtitles-listener-failed", "A subtitles listener failed: " + error);}
	}

	/// <summary>Its lines, which the game's own duration is per line of.</summary>
	private static int LineCount(string text)
	{
		// One more than the newlines: "a\nb" has 2, and "" has 1.
		var lines = 1;

		if (!string.IsNullOrEmpty(text)) foreach (var c in text) if (c == '\n') lines++;

		return lines;
	}

	/// <summary>A single line, shown for <paramref name="duration"/> seconds.</summary>
	[PatchGroup(PatchGroup.Subtitles)]
	[HarmonyLib.HarmonyPatch(typeof(PUI_Subtitles), nameof(PUI_Subtitles.ShowSingleLineSubtitle))]
	private static class Single
	{
		private static void Postfix(PUI_Subtitles __instance, string text, float duration) => UIKit.Subtitles.Show(__instance, text, duration, 1);
	}

	/// <summary>Several lines, each for the duration.</summary>
	[PatchGroup(PatchGroup.Subtitles)]
	[HarmonyLib.HarmonyPatch(typeof(PUI_Subtitles), nameof(PUI_Subtitles.ShowMultiLineSubtitle))]
	private static class Multi
	{
		private static void Postfix(PUI_Subtitles __instance, string text, float duration) => UIKit.Subtitles.Show(__instance, text, duration, LineCount(text));
	}
}
