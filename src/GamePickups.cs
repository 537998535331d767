using System;
using System.Collections.Generic;
using ForgeCore;

namespace ForgeUI;

/// <summary>
/// What the local player just picked up, one line a pickup, as the game
/// tells them; each line stays a few seconds, oldest first.
/// </summary>
public sealed class GamePickups
{
	/// <summary>How long a line stays, in unscaled seconds.</summary>
	private const float Seconds = 3f;

	private readonly List<(string Text, float Until)> _lines = new();

	internal GamePickups() {}

	/// <summary>How many lines there are now.</summary>
	public int Count => _lines.Count;

	/// <summary>Line <paramref name="index"/>, oldest first.</summary>
	public string Text(int index) => _lines[index].Text;

	/// <summary>Drops the lines whose time is up; run once a frame.</summary>
	internal void Tick()
	{
		var now = Frame.UnscaledTime;
		_lines.RemoveAll(line => line.Until <= now);
	}

	/// <summary>One pickup notice; an empty one says nothing and is not kept.</summary>
	private void Add(string text)
	{
		if (string.IsNullOrEmpty(text)) return;
		_lines.Add((text, Frame.UnscaledTime + Seconds));
	}

	/// <summary>The game's notice of what the local player picked up.</summary>
	[PatchGroup(PatchGroup.Pickups)]
	[HarmonyLib.HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.ShowPickupNotice))]
	private static class Notice
	{
		private static void Postfix(string text) => UIKit.PickupsReading.Add(text);
	}
}
