using System;
using ChainedPuzzles;
using Harmony = HarmonyLib.Harmony;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using AccessTools = HarmonyLib.AccessTools;
using HarmonyMethod = HarmonyLib.HarmonyMethod;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A bioscan — how many of the players it needs are in the scan,
/// and whether the local player is one of them.
///
/// Only the scan closest to the local player, while its readout is
/// visible, is read.
/// </summary>
public sealed class GameScan
{
	/// <summary>
	/// Guards the lazy patch so it is made once per process.
	/// </summary>
	private static bool _installed;

	/// <summary>The frame of the last reading, which is the mark of the scan being the closest one this frame.</summary>
	private int _frame = -1;

	internal GameScan() {}

	/// <summary>Whether a scan was read this frame or the one before.</summary>
	public bool Active
	{
		// Also true a frame after the last reading, so a reader late in the frame still sees the
		// scan.
		get {return _frame >= UnityEngine.Time.frameCount - 1;}
	}

	/// <summary>How many players are in the scan.</summary>
	public int PlayersIn {get; private set;}

	/// <summary>How many players the scan needs.</summary>
	public int PlayersMax {get; private set;}

	/// <summary>What the scan requires of the players.</summary>
	public ScanRequirement Requirement {get; private set;}

	/// <summary>Whether the local player is standing in this scan.</summary>
	public bool LocalIn {get; private set;}

	/// <summary>Whether the scan has an alarm.</summary>
	public bool Alarm {get; private set;}

	/// <summary>
	/// Bumped only by a change in the readout; no event is raised.
	/// </summary>
	public int Version {get; private set;}

	/// <summary>
	/// Hooks the game's bioscan readout once, the first time this is
	/// called.
	/// </summary>
	internal static void Install()
	{
		if (_installed) return;

		_installed = true;

		// The scan hook is patched on first use rather than with the other patch groups.
		ForgeCore.Patches.Lazy("EvtaNix.ForgeUI.scan", harmony => harmony.Patch(AccessTools.Method(typeof(CP_Bioscan_Hud), nameof(CP_Bioscan_Hud.Update)), postfix: new HarmonyMethod(typeof(GameScan), nameof(Updated)))).Ensure();
	}

	/// <summary>Each time the game updates a scan's readout: read when it is visible and the closest to the local player.</summary>
	private static void Updated(CP_Bioscan_Hud __instance)
	{
		// Scans that are hidden or not the closest are skipped, so only one scan feeds this.
		if (!__instance.m_visible || !__instance.m_isClosestToPlayer) return;

		var scan = UIKit.Scan;

		// The frame is marked before the compare, so an unchanged scan still counts as active.
		scan._frame = UnityEngine.Time.frameCount;

		var playersIn = __instance.m_playersInScan;
		var playersMax = __instance.m_playersMax;
		var requirement = InteractionReading.Requirement((int)__instance.m_playerRequirement);
		var localIn = __instance.m_localPlayerInScan;
		var alarm = __instance.m_hasAlarm;

		if (playersIn == scan.PlayersIn && playersMax == scan.PlayersMax && requirement == scan.Requirement && localIn == scan.LocalIn && alarm == scan.Alarm) return;

		scan.PlayersIn = playersIn; scan.PlayersMax = playersMax; scan.Requirement = requirement; scan.LocalIn = localIn; scan.Alarm = alarm;

		scan.Version += 1;
	}
}
