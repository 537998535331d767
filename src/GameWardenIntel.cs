using System;
using ForgeCore;

namespace ForgeUI;

/// <summary>
/// Warden intel: what the warden posts on screen during a mission,
/// how long the game intends it on screen, and whether it came from a
/// sub objective.
/// </summary>
public sealed class GameWardenIntel
{
	/// <summary>The frame of the last shown piece.</summary>
	private int _frame = -1;

	/// <summary>"" when there is no intel showing, which is normal.</summary>
	public string Text {get; private set;} = "";

	internal GameWardenIntel() {}

	/// <summary>Bumped on every shown piece.</summary>
	public int Version {get; private set;}

	/// <summary>Raised after <see cref="Version"/> is bumped.</summary>
	public event Action Changed;

	/// <summary>The game's own intended time on screen, in seconds.</summary>
	public float Duration {get; private set;}

	/// <summary>Whether this piece came from a sub objective rather than an ordinary show.</summary>
	public bool IsSubObjective {get; private set;}

	/// <summary>Records one shown piece and announces it.</summary>
	private void Show(string text, float duration, bool sub)
	{
		// A null piece reads as "".
		if (text == null) text = "";

		// The same sub objective shown twice in one frame is taken once.

		if (_frame == UnityEngine.Time.frameCount && sub && IsSubObjective && Text == text) return;

		// Every other piece is taken, even one equal to the last, so a repeated ordinary show is
		// announced again.
		_frame = UnityEngine.Time.frameCount; Text = text; Duration = duration; IsSubObjective = sub;

		Version += 1;

		try {Changed?.Invoke();} catch (Exception error) {Plugin.Error("ui-warden-intel-listener-failed", "A warden intel listener failed: " + error);}
	}

	/// <summary>Hooks the game's sub objective intel.</summary>
	internal static void Subscribe()
	{
		// Both sub objective hooks pass the same three values, marked as sub objective.
		GameHooks.SubObjectiveShown.After((message, _) => UIKit.Intel.Show(message.NewText, message.Duration, true));
		GameHooks.PrioritySubObjectiveShown.After((message, _) => UIKit.Intel.Show(message.NewText, message.Duration, true));
	}

	/// <summary>Each time the warden posts something in an ordinary show.</summary>
	[PatchGroup(PatchGroup.Intel)]
	[HarmonyLib.HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.ShowWardenIntel))]
	private static class Intel
	{
		private static void Postfix(string intel, float duration) => UIKit.Intel.Show(intel, duration, false);
	}
}
