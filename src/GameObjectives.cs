using System;
using ForgeCore;
using GameData;
using Harmony = HarmonyLib.Harmony;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using Il2CppFunc = Il2CppSystem.Func<string>;
using LG_LayerType = LevelGeneration.LG_LayerType;
using SNet_Player = SNetwork.SNet_Player;
using UnityEngine;
using SpriteRenderer = UnityEngine.SpriteRenderer;
using TMPro;

namespace ForgeUI;

/// <summary>
/// The warden's mission objectives, the objective header, the
/// progression lines, the map prompt, how many players have the map
/// open, and the objective timer. The game's own calls are recorded
/// as they come and mark the reading as stale; otherwise it is read
/// again at most twice a second.
///
/// The objective text is not written anywhere. It is the game's own
/// Func, so the game writes it at the moment it is asked, and the
/// objective tag is the game's own localized text too.
///
/// There are always three layer rows; only the visible ones are
/// counted and handed out.
/// </summary>
public sealed class GameObjectives
{
	/// <summary>The most progression lines kept.</summary>
	private const int Lines = 8;

	/// <summary>How often, in seconds, the objectives are read again without a game call.</summary>
	const float Every = 0.5f;

	/// <summary>The game's Func of the header.</summary>
	private Il2CppFunc _header;

	/// <summary>
	/// How many of the three layer rows were visible at the last reading; always 0 to 3.
	/// </summary>
	private int _layerCount;
	/// <summary>
	/// How many progression rows are held, in screen order; always 0 to Lines, and only the rows
	/// below it hold live entries.
	/// </summary>
	private int _progressionCount;

	/// <summary>When the next timed reading is due.</summary>
	private float _next;

	/// <summary>Whether a game call changed something since the last reading.</summary>
	private bool _dirty;

	/// <summary>Makes the next reading read everything again.</summary>
	internal void ReadInFull()
	{
		// The timed wait is not reset here; the next Tick sees the flag and reads at once.
		_dirty = true;
	}

	/// <summary>What the game last gave for each layer.</summary>
	private readonly Il2CppFunc[] _main = new Il2CppFunc[3];
	/// <summary>
	/// Parallel to _main: the data, step and visibility the game last passed for each layer,
	/// indexed by the layer's number.
	/// </summary>
	private readonly WardenObjectiveDataBlock[] _data = new WardenObjectiveDataBlock[3];
	private readonly eWardenSubObjectiveStatus[] _step = new eWardenSubObjectiveStatus[3];
	private readonly bool[] _visible = new bool[3];

	/// <summary>The three layers as last read, in the game's own order.</summary>
	private readonly ObjectiveLayer[] _layers = new ObjectiveLayer[3];

	/// <summary>
	/// Four parallel arrays, one slot per row: the game's listener id, its two Funcs, and the texts
	/// as last read. A row moves as a whole when one above it is removed.
	/// </summary>
	private readonly int[] _progressionId = new int[Lines];
	private readonly Il2CppFunc[] _progressionHeader = new Il2CppFunc[Lines];
	private readonly Il2CppFunc[] _progressionText = new Il2CppFunc[Lines];
	private readonly ObjectiveLine[] _progression = new ObjectiveLine[Lines];

	/// <summary>The header as last read.</summary>
	private string _headerText = "";

	/// <summary>How many players have the map open, or -1 when the map icons are not there.</summary>
	public int MapViewers {get; private set;} = -1;
	/// <summary>
	/// The map button's text, mirrored from _mapPrompt only when a reading finds it changed.
	/// </summary>
	public string MapPrompt {get; private set;} = "";

	/// <summary>What the timer is called, in the game's own words.</summary>
	public string TimerTitle {get; private set;} = "";

	/// <summary>
	/// What it says now — the countdown, which is only announced when
	/// the whole second it shows moves.
	/// </summary>
	public string TimerText {get; private set;} = "";

	/// <summary>
	/// The whole second last announced; int.MinValue means none yet, so the next timer text is
	/// always taken.
	/// </summary>
	private int _timerSecond = int.MinValue;

	/// <summary>What the map button says, as last read.</summary>
	private string _mapPrompt = "";

	internal GameObjectives()
	{
		// Every row starts hidden with empty texts, so the first reading compares against real
		// values instead of defaults.
		for (var i = 0; i < 3; i += 1) _layers[i] = new ObjectiveLayer((ObjectiveTier)i, "", "", "", ObjectiveStatus.FindLocationInfo, false);
	}

	/// <summary>Bumped on every change. Only when read.</summary>
	public int Version {get; private set;}

	/// <summary>Raised after <see cref="Version"/> is bumped by a reading, a removal or the timer.</summary>
	public event Action Changed;

	/// <summary>The objectives' header, or "" when there is none.</summary>
	public string Header
	{get {Tick(); return _headerText;}}

	/// <summary>Whether the objective timer is shown.</summary>
	public bool TimerActive {get; private set;}

	private void SetTimer(bool active, string title, string text)
	{
		// Nothing is bumped or raised when all three match, so repeated timer calls with the same
		// text stay silent.
		if (TimerActive == active && TimerTitle == title && TimerText == text) return;

		TimerActive = active; TimerTitle = title; TimerText = text;

		Version += 1;

		// A throwing listener is logged and does not stop the hook that called in.
		try {Changed?.Invoke();} catch (Exception error) {Plugin.Error("ui-objectives-listener-failed", "An objectives listener failed: " + error);}
	}

	/// <summary>How many layers show, which is always between 0 and 3.</summary>
	public int Count
	{get {Tick(); return _layerCount;}}

	/// <summary>
	/// One of the ones shown — see <see cref="Count"/> — by its index
	/// among the shown ones, so the layers after a hidden one move up.
	/// </summary>
	public ObjectiveLayer Layer(int index)
	{
		Tick();

		// The unsigned cast also rejects negative indexes in one comparison.
		if ((uint)index >= (uint)_layerCount) throw new ArgumentOutOfRangeException(nameof(index));

		var seen = -1;

		// Counts only visible rows, so index 1 with row 0 hidden gives row 2.
		for (var i = 0; i < 3; i += 1) if (_layers[i].Visible && ++seen == index) return _layers[i];

		return default;
	}

	/// <summary>
	/// How many lines the progression shows, which is always between 0
	/// and 8.
	/// </summary>
	public int ProgressionCount
	{get {Tick(); return _progressionCount;}}

	/// <summary>
	/// One of the rows <see cref="ProgressionCount"/> says are shown, by
	/// its own index down the screen from the top. The game adds and
	/// removes rows by listener id; this does not.
	/// </summary>
	public ObjectiveLine Progression(int index)
	{
		Tick();

		// Rows past the count hold stale entries, so the bound is the count, not the array length.
		if ((uint)index >= (uint)_progressionCount) throw new ArgumentOutOfRangeException(nameof(index));

		return _progression[index];
	}

	internal void Tick()
	{
		var now = ForgeCore.Frame.UnscaledTime;
		// Reads only when a hook marked it stale or half a second has passed, so the many getters
		// that call Tick cost nothing in between.
		if (!_dirty && now < _next) return;
		// The flag is cleared before reading, so a hook firing during the reading still marks the
		// next one stale.
		_dirty = false; _next = now + Every;
		var changed = false;

		try
		{
			// The header Func runs now, so its text reflects the game's state at this reading.
			changed |= Set(ref _headerText, Call(_header));

			var objectives = GuiManager.PlayerLayer?.m_wardenObjective;

			// -1 without the icon array, so a missing objectives panel differs from nobody
			// viewing.
			var viewers = CountViewers(objectives);

			if (viewers != MapViewers) {MapViewers = viewers; changed = true;}

			// A collected text object is read as "", the same as an absent one.
			var prompt = objectives?.m_pressBtn_Text; var promptText = prompt != null && !prompt.WasCollected ? prompt.text ?? "" : "";

			if (Set(ref _mapPrompt, promptText)) {MapPrompt = _mapPrompt; changed = true;}

			var shown = 0;
			for (var i = 0; i < 3; i += 1)
			{
				var previous = _layers[i];

				// A row counts as shown only when the game said visible and gave a main Func;
				// otherwise its texts read as "".
				var on = _visible[i] && _main[i] != null;
				var main = on ? Call(_main[i]) : "";

				// The sub line is asked of the game each reading with the layer's last data and
				// step.
				var sub = on && objectives != null && _data[i] != null ? Safe(objectives.GetSubObjectiveText(LayerType(i), _data[i], _step[i], false)) : "";

				// The tag is asked once per row; once non-empty it is kept, and while the panel is
				// missing the old tag stays.
				var tag = previous.Tag.Length > 0 || objectives == null ? previous.Tag : Safe(PUI_GameObjectives.GetGameObjectiveTagFromLayer_Localized(LayerType(i)));

				// The step maps onto ObjectiveStatus by its number.
				var status = (ObjectiveStatus)_step[i];

				// A new row value is built only on a difference, so unchanged readings do not bump
				// Version.
				if (previous.Visible != on || previous.Main != main || previous.Sub != sub || previous.Tag != tag || previous.Status != status) {_layers[i] = new ObjectiveLayer((ObjectiveTier)i, tag, main, sub, status, on); changed = true;}

				if (on) shown += 1;
			}

			// The count is stored every time; a change in it alone is enough to announce.
			if (shown != _layerCount) changed = true; _layerCount = shown;

			// Only live rows are read; their Funcs are run each reading since the texts are not
			// pushed.
			for (var i = 0; i < _progressionCount; i += 1)
			{
				var header = Call(_progressionHeader[i]);
				var text = Call(_progressionText[i]);

				if (header != _progression[i].Header || text != _progression[i].Text) {_progression[i] = new ObjectiveLine(header, text); changed = true;}
			}
		}
		catch (Exception error) {Plugin.Error("ui-reading-objectives-failed", "Reading the objectives failed: " + error);}

		// A failed reading still announces what changed before the failure.
		if (!changed) return;

		Version += 1;

		try {Changed?.Invoke();} catch (Exception error) {Plugin.Error("ui-objectives-listener-failed", "An objectives listener failed: " + error);}
	}

	/// <summary>
	/// The warden's map icons that are enabled and active, which is how
	/// many players have the map open. -1 when the icon array is not
	/// there, 0 when it is and nobody does.
	/// </summary>
	private static int CountViewers(PUI_GameObjectives objectives)
	{
		var icons = objectives?.m_playersActiveInMapIcons; if (icons == null) return -1;

		var count = 0;

		for (var i = 0; i < icons.Length; i += 1)
		{
			// Skips slots whose game object is gone rather than failing the whole count.
			var icon = icons[i]; if (icon == null || icon.WasCollected) continue;

			// Both the component flag and the object's own active flag must be on.
			if (icon.enabled && icon.gameObject.activeSelf) count += 1;
		}

		return count;
	}

	/// <summary>The layer the warden's gui works one by one with.</summary>
	private static LG_LayerType LayerType(int i) => (LG_LayerType)i;

	private static bool Set(ref string field, string value)
	{
		if (field == value) return false;

		field = value; return true;
	}

	/// <summary>The game's Func of the text, or "" when there is none.</summary>
	private static string Call(Il2CppFunc text)
	{
		if (text == null) return "";

		// A Func that throws is logged and read as "", so one bad row does not end the reading.
		try {return text.Invoke() ?? "";}
		catch (Exception error) {Plugin.Error("ui-game-text-readout", "A game text readout could not be read: " + error); return "";}
	}

	/// <summary>The game's text, or "" when it is null.</summary>
	private static string Safe(string text) => text ?? "";

	/// <summary>
	/// What the level is left: nothing showing, no progression, and the
	/// timer torn down. Called when the game cleans its objectives.
	/// </summary>
	internal void Clear()
	{
		// The per-layer slots are emptied; the next reading then finds every row hidden and
		// announces it.
		for (var i = 0; i < 3; i += 1) {_main[i] = null; _data[i] = null; _visible[i] = false;}

		_header = null;

		_progressionCount = 0;

		_dirty = true;

		// Reset before SetTimer, so the first countdown text after the level is always taken.
		_timerSecond = int.MinValue;

		SetTimer(false, "", "");
	}

	/// <summary>Hooks the game's progression and cleanup calls.</summary>
	internal static void Subscribe()
	{
		// The game passes the listener id and the header and text Funcs in items 2 to 4.
		GameHooks.ProgressionObjectiveSet.After((call, _) => SetProgression(call.Item2, call.Item3, call.Item4));
		GameHooks.ProgressionObjectiveRemoved.After((call, _) => RemoveProgression(call.Item2));
		GameHooks.ObjectivesCleaned.After((_, _) => UIKit.Objectives.Clear());
	}

	/// <summary>A new one, or the same one with new texts.</summary>
	private static void SetProgression(int ID, Il2CppFunc getHeaderText, Il2CppFunc getSubObjtext)
	{
		var readings = UIKit.Objectives;

		// A known id keeps its row, so a set for the same listener replaces its Funcs in place.
		var shown = -1; for (var i = 0; i < readings._progressionCount; i += 1) if (readings._progressionId[i] == ID) {shown = i; break;}

		// A new id past eight rows is dropped. A new row starts with empty texts, so its first
		// reading always differs.
		if (shown < 0) {if (readings._progressionCount >= Lines) return; shown = readings._progressionCount++; readings._progression[shown] = new ObjectiveLine("", "");}

		readings._progressionId[shown] = ID; readings._progressionHeader[shown] = getHeaderText; readings._progressionText[shown] = getSubObjtext; readings._dirty = true;
	}

	/// <summary>One that left the list.</summary>
	private static void RemoveProgression(int ID)
	{
		var readings = UIKit.Objectives;

		for (var i = 0; i < readings._progressionCount; i += 1) if (readings._progressionId[i] == ID)
		{
			// Shifts the rows below up by one, keeping screen order.
			for (var k = i; k < readings._progressionCount - 1; k += 1)
			{
				readings._progressionId[k] = readings._progressionId[k + 1]; readings._progressionHeader[k] = readings._progressionHeader[k + 1]; readings._progressionText[k] = readings._progressionText[k + 1]; readings._progression[k] = readings._progression[k + 1];
			}

			readings._progressionCount -= 1;

			// Version moves here for the removal, and Changed is raised with it.
			readings.Version += 1; readings._dirty = true;

			try {readings.Changed?.Invoke();} catch (Exception error) {Plugin.Error("ui-objectives-listener-failed", "An objectives listener failed: " + error);}

			return;
		}
	}

	/// <summary>The timer being shown or hidden; hiding it clears its text.</summary>
	[PatchGroup(PatchGroup.Objectives)]
	[HarmonyPatch(typeof(PUI_ObjectiveTimer), nameof(PUI_ObjectiveTimer.SetTimerActive))]
	private static class TimerActiveChanged
	{
		private static void Postfix(bool value)
		{
			var readings = UIKit.Objectives;

			// Showing or hiding always lets the next countdown text through.
			readings._timerSecond = int.MinValue;

			// The title is kept across hiding; only the text is cleared.
			readings.SetTimer(value, readings.TimerTitle, value ? readings.TimerText : "");
		}
	}

	/// <summary>The timer's title.</summary>
	[PatchGroup(PatchGroup.Objectives)]
	[HarmonyPatch(typeof(PUI_ObjectiveTimer), nameof(PUI_ObjectiveTimer.UpdateTimerTitle))]
	private static class TimerTitleChanged
	{
		private static void Postfix(string timerTitle)
		{
			var readings = UIKit.Objectives;

			// Title updates keep the current visibility and text.
			readings.SetTimer(readings.TimerActive, timerTitle ?? "", readings.TimerText);
		}
	}

	/// <summary>
	/// The countdown, read from the timer's text only when the whole
	/// second it shows has moved.
	/// </summary>
	[PatchGroup(PatchGroup.Objectives)]
	[HarmonyPatch(typeof(PUI_ObjectiveTimer), nameof(PUI_ObjectiveTimer.UpdateTimerText))]
	private static class TimerTextChanged
	{
		private static void Postfix(PUI_ObjectiveTimer __instance, float timer)
		{
			var readings = UIKit.Objectives;

			// Floor, not truncation: 4.7 gives 4, and -0.3 gives -1.
			var second = (int)Math.Floor(timer);
			// The game calls this every frame; only a new whole second reads the text.
			if (second == readings._timerSecond) return;

			readings._timerSecond = second;

			// The text object's own text is read after the game wrote it, so it is the string on
			// screen.
			var text = __instance.m_timerText; readings.SetTimer(readings.TimerActive, readings.TimerTitle, text != null && !text.WasCollected ? text.text ?? "" : "");
		}
	}

	/// <summary>One layer's objective, as the game gives it.</summary>
	[PatchGroup(PatchGroup.Objectives)]
	[HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.UpdateObjectives))]
	private static class LayersPatch
	{
		private static void Postfix(LG_LayerType layer, Il2CppFunc mainObjective, WardenObjectiveDataBlock data, eWardenSubObjectiveStatus sub, bool visible)
		{
			var readings = UIKit.Objectives;

			// Layers beyond the three rows are ignored; the unsigned cast also drops negatives.
			var index = (int)layer; if ((uint)index >= 3) return;

			readings._main[index] = mainObjective;
			readings._data[index] = data;
			readings._step[index] = sub;
			readings._visible[index] = visible;
			readings._dirty = true;
		}
	}

	/// <summary>The header is its Func too, which the game can replace on its own; the reading does not hang on to the first ever.</summary>
	[PatchGroup(PatchGroup.Objectives)]
	[HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.UpdateObjectiveHeader))]
	private static class HeaderPatch
	{
		private static void Postfix(Il2CppFunc header)
		{
			var readings = UIKit.Objectives;

			// Each call replaces the Func, so a header the game swaps in is the one read next.
			readings._header = header;

			readings._dirty = true;
		}
	}
}
