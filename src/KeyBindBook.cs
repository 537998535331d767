using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ForgeUI;

// The player's key bindings.  Every action registered with ModApi names its default key here;
// a player who moves a key has the new one stored, and a key left alone is not stored at all,
// so changing the default in a later release still reaches that player.  Never touches UnityEngine.
internal sealed class KeyBindBook
{
    internal sealed class Entry
    {
        /// <summary>
        /// Default, DefaultMode and Allowed come from Register; the Custom fields mirror what is
        /// stored and are null when the player kept the default.
        /// </summary>
        internal KeyChord Default;
        internal KeyMode DefaultMode;
        internal KeyModes Allowed;
        /// <summary>
        /// Stays null rather than equal to Default, so the file never lists a key that matches the
        /// default.
        /// </summary>
        internal KeyChord? Custom;
        internal KeyMode? CustomMode;
        internal float? CustomHold;
        internal float? CustomWindow;
        internal bool WithGame;
        internal KeyChord Effective => Custom ?? Default;
        internal KeyMode Mode => CustomMode ?? DefaultMode;
        internal string FullId = "";
        internal string Mod = "";
        internal string Name = "";
        internal string NameKey = "";
        internal string GroupKey = "";
        internal string Context = "";
    }

    // How long a button is held before it counts as held.
    internal float DefaultHold { get; set; } = 0.25f;

    // How close together two presses of a key have to be before they count as a double press.
    internal float DefaultWindow { get; set; } = 0.3f;

    /// <summary>
    /// Written at the top of every saved file; Load skips it like any other line starting with '#'.
    /// </summary>
    internal const string FileHeader = "# Forge key bindings: <mod>/<action> = <key> (for example Ctrl+Shift+G, Mouse3 or None), <mod>/<action>#mode = Press, Release, Tap, Hold or Double, <mod>/<action>#hold = long-press seconds (0.1 to 1), <mod>/<action>#double = double-press seconds (0.1 to 0.6), <mod>/<action>#game = Both (fires together with the game's button on that key). Only changes are listed.";
    private const string ModeSuffix = "#mode";
    private const string HoldSuffix = "#hold";
    private const string GameSuffix = "#game";
    private const string DoubleSuffix = "#double";
    private const string BothText = "Both";
    internal const float MinHold = 0.1f, MaxHold = 1f;
    internal const float MinWindow = 0.1f, MaxWindow = 0.6f;
    /// <summary>
    /// The values NextHold steps through in turn; the last wraps round to the first.
    /// </summary>
    private static readonly float[] HoldSteps = { 0.1f, 0.15f, 0.2f, 0.25f, 0.3f, 0.4f, 0.5f, 0.75f, 1f };
    private static readonly float[] WindowSteps = { 0.1f, 0.15f, 0.2f, 0.25f, 0.3f, 0.4f, 0.5f, 0.6f };

    private readonly Func<string, string> _known;
    private readonly List<Entry> _entries = new();
    private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorted by ordinal key so Save writes the lines in a fixed order, for example "a/x" before
    /// "a/x#mode" before "b/y".
    /// </summary>
    private readonly SortedDictionary<string, string> _stored = new(StringComparer.Ordinal);

    /// <summary>
    /// known is handed to KeyChord.TryParse for every key that is read.
    /// </summary>
    internal KeyBindBook(Func<string, string> known) => _known = known;

    internal int Count => _entries.Count;
    internal Entry this[int index] => _entries[index];
    /// <summary>
    /// Bumped by every change, so a caller can tell whether it has to rebuild what it shows.
    /// </summary>
    internal int Version { get; private set; }

    internal float HoldOf(int index) => HoldOf(_entries[index]);

    private float HoldOf(Entry entry) => entry.CustomHold ?? DefaultHold;
    internal float WindowOf(int index) => _entries[index].CustomWindow ?? DefaultWindow;

    // The one length of time an action's gesture works with: a hold is held this long to count,
    // a double press lasts this long.
    internal float TimeOf(int index) => _entries[index].Mode == KeyMode.Double ? WindowOf(index) : HoldOf(index);

    // How long a Tap needs to wait before counting, so that a second press of the same key can
    // make it a double press instead.  Zero when there is nothing that could.
    internal float TapWait(int index)
    {
        var mine = _entries[index];
        if (mine.Mode != KeyMode.Tap) return 0f;
        var wait = 0f;
        // Waits as long as the longest Double that shares this key and context: a Double at 0.4
        // and another at 0.3 give 0.4.
        for (var i = 0; i < _entries.Count; i++)
            if (i != index && _entries[i].Mode == KeyMode.Double
                && _entries[i].Effective == mine.Effective && Overlap(mine.Context, _entries[i].Context))
                wait = Math.Max(wait, WindowOf(i));
        return wait;
    }

    /// <summary>
    /// Invariant culture, so "0.25" reads the same whatever the player's locale; a value outside
    /// 0.1 to 0.6 counts as a failure.
    /// </summary>
    private static bool TryParseWindow(string text, out float seconds) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= MinWindow && seconds <= MaxWindow;

    private static bool TryParseHold(string text, out float seconds) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= MinHold && seconds <= MaxHold;

    // Records the file's overrides; a line that does not parse is reported and left out.  Run it
    // again after the registry changes so that a key that was free then no longer takes one now.
    internal void Load(string? text, List<string> problems)
    {
        // Old overrides are dropped first, so a line removed from the file goes back to its
        // default.
        _stored.Clear();

        var lines = (text ?? "").Split('\n');
        for (var number = 0; number < lines.Length; number++)
        {
            var line = lines[number].Trim();
            if (line.Length == 0 || line[0] == '#') continue;

            var eq = line.IndexOf('=');
            // eq of 0 means the line starts with '=' and has no name, so it is refused as well.
            if (eq <= 0) { problems.Add("line " + (number + 1) + " has no '='"); continue; }

            var lhs = line[..eq].Trim();
            // Everything from the first '#' onward is the suffix, for example "a/jump#hold" gives
            // "#hold".
            var hash = lhs.IndexOf('#');
            var suffix = hash < 0 ? "" : lhs[hash..];
            var (mod, name) = ModIds.Split(hash < 0 ? lhs : lhs[..hash]);
            if (mod.Length == 0 || ModIds.Problem(mod, "mod ID") is not null || ModIds.Problem(name, "action name") is not null || (suffix.Length > 0 && suffix != ModeSuffix && suffix != HoldSuffix && suffix != GameSuffix && suffix != DoubleSuffix))
            { problems.Add("line " + (number + 1) + ": '" + lhs + "' is not <mod>/<action>, or that with #mode, #hold, #double or #game"); continue; }

            var value = line[(eq + 1)..].Trim();
            string? problem = null;
            if (suffix == ModeSuffix)
            {
                if (!KeyModeSet.TryParse(value, out _)) problem = lhs + ": '" + value + "' is not Press, Release, Tap, Hold or Double";
            }
            else if (suffix == HoldSuffix)
            {
                if (!TryParseHold(value, out _))
                    problem = lhs + ": '" + value + "' is not a number of seconds from " + MinHold.ToString(CultureInfo.InvariantCulture) + " to " + MaxHold.ToString(CultureInfo.InvariantCulture);
            }
            else if (suffix == DoubleSuffix)
            {
                if (!TryParseWindow(value, out _))
                    problem = lhs + ": '" + value + "' is not a number of seconds from " + MinWindow.ToString(CultureInfo.InvariantCulture) + " to " + MaxWindow.ToString(CultureInfo.InvariantCulture);
            }
            else if (suffix == GameSuffix)
            {
                if (value != BothText) problem = lhs + ": '" + value + "' is not " + BothText;
            }
            else if (!KeyChord.TryParse(value, _known, out _, out var bad)) problem = lhs + ": " + bad;
            if (problem is not null) { problems.Add(problem); continue; }

            // A duplicate is reported but still kept, so the later line wins.
            if (_stored.ContainsKey(lhs)) problems.Add(lhs + " is listed twice; the last one is used");
            _stored[lhs] = value;
        }

        // Entries already registered are brought up to date, and the version moves even when the
        // file is empty.
        foreach (var entry in _entries) Apply(entry);
        Version++;
    }

    internal string Save()
    {
        var sb = new StringBuilder(FileHeader).Append('\n');
        // Only stored overrides are written, so an action left at its default is missing from the
        // file.
        foreach (var (id, key) in _stored) sb.Append(id).Append(" = ").Append(key).Append('\n');
        return sb.ToString();
    }

    // Adds an action and returns its index, or -1 with the reason if it cannot be added
    // (the id is taken or malformed, the name key is missing, the default key will not parse).
    internal int Register(string mod, string name, string nameKey, string groupKey, string defaultKey, KeyMode mode, KeyModes allowed, string context, out string problem)
    {
        problem = ModIds.Problem(mod, "mod ID") ?? ModIds.Problem(name, "action name");
        if (problem is not null) return -1;
        var fullId = ModIds.Join(mod, name);
        if (_index.ContainsKey(fullId)) { problem = "the action '" + fullId + "' is already registered"; return -1; }
        if (string.IsNullOrWhiteSpace(nameKey)) { problem = "the action '" + fullId + "' has no name key"; return -1; }
        if (!KeyChord.TryParse(defaultKey, _known, out var chord, out var bad)) { problem = "the default key of '" + fullId + "' is wrong: " + bad; return -1; }
        // A cast number outside KeyMode is refused here before it reaches the mode checks.
        if (!Enum.IsDefined(typeof(KeyMode), mode)) { problem = "the default mode of '" + fullId + "' is not a trigger mode"; return -1; }
        // The caller also checks that the default is among the allowed modes; clipping here keeps
        // the entry valid even for a caller who does not.
        allowed &= KeyModes.All;
        if (!KeyModeSet.Allows(allowed, mode))
        { problem = "the default mode " + mode + " of '" + fullId + "' is not among its allowed modes"; return -1; }

        var entry = new Entry
        {
            FullId = fullId, Mod = mod, Name = name, NameKey = nameKey,
            GroupKey = groupKey ?? "", Context = context ?? "", Default = chord, DefaultMode = mode, Allowed = allowed,
        };
        // Applied before being indexed, so an entry that was loaded before it registered picks up
        // its override at once.
        Apply(entry);
        _index.Add(fullId, _entries.Count);
        _entries.Add(entry);
        Version++;
        return _entries.Count - 1;
    }

    private void Apply(Entry entry)
    {
        entry.Custom = null;
        entry.CustomMode = null;
        // A stored key equal to the default leaves Custom null, so Effective falls back to Default
        // either way.
        if (_stored.TryGetValue(entry.FullId, out var text) && KeyChord.TryParse(text, _known, out var chord, out _) && chord != entry.Default)
            entry.Custom = chord;
        // A stored mode the action no longer allows is ignored but left in the file.
        if (_stored.TryGetValue(entry.FullId + ModeSuffix, out var modeText) && KeyModeSet.TryParse(modeText, out var mode) && mode != entry.DefaultMode && KeyModeSet.Allows(entry.Allowed, mode))
            entry.CustomMode = mode;
        // An out-of-range stored time is ignored and the shared default is used in its place.
        entry.CustomHold = _stored.TryGetValue(entry.FullId + HoldSuffix, out var holdText) && TryParseHold(holdText, out var seconds) ? seconds : null;
        entry.CustomWindow = _stored.TryGetValue(entry.FullId + DoubleSuffix, out var doubleText) && TryParseWindow(doubleText, out var window) ? window : null;
        entry.WithGame = _stored.ContainsKey(entry.FullId + GameSuffix);
    }

    internal int IndexOf(string fullId) => _index.TryGetValue(fullId, out var i) ? i : -1;

    // Remembers a new key for the action.  A key set back to its default is forgotten entirely.
    internal void Set(int index, KeyChord chord)
    {
        var entry = _entries[index];
        if (chord == entry.Default) { entry.Custom = null; _stored.Remove(entry.FullId); }
        else { entry.Custom = chord; _stored[entry.FullId] = chord.ToString(); }
        Version++;
    }

    // Remembers a different way into the action.  A mode the action does not allow is refused.
    internal bool SetMode(int index, KeyMode mode)
    {
        var entry = _entries[index];
        if (!KeyModeSet.Allows(entry.Allowed, mode)) return false;
        if (mode == entry.DefaultMode) { entry.CustomMode = null; _stored.Remove(entry.FullId + ModeSuffix); }
        else { entry.CustomMode = mode; _stored[entry.FullId + ModeSuffix] = mode.ToString(); }
        Version++;
        return true;
    }

    internal void SetHold(int index, float seconds)
    {
        var entry = _entries[index];
        seconds = Math.Clamp(seconds, MinHold, MaxHold);
        // Float noise smaller than a millisecond counts as the default, so 0.2500001 is not
        // stored.
        if (Math.Abs(seconds - DefaultHold) < 0.001f)
        { entry.CustomHold = null; _stored.Remove(entry.FullId + HoldSuffix); }
        else { entry.CustomHold = seconds; _stored[entry.FullId + HoldSuffix] = seconds.ToString("0.###", CultureInfo.InvariantCulture); }
        Version++;
    }

    internal void SetWindow(int index, float seconds)
    {
        var entry = _entries[index];
        seconds = Math.Clamp(seconds, MinWindow, MaxWindow);
        if (Math.Abs(seconds - DefaultWindow) < 0.001f)
        { entry.CustomWindow = null; _stored.Remove(entry.FullId + DoubleSuffix); }
        else { entry.CustomWindow = seconds; _stored[entry.FullId + DoubleSuffix] = seconds.ToString("0.###", CultureInfo.InvariantCulture); }
        Version++;
    }

    internal float NextWindow(int index)
    {
        var current = WindowOf(index);
        // The 0.001 margin keeps a stored 0.3 from stopping on 0.3 again; past 0.6 it wraps to
        // 0.1.
        foreach (var step in WindowSteps) if (step > current + 0.001f) return step;
        return WindowSteps[0];
    }

    internal float NextHold(int index)
    {
        var current = HoldOf(index);
        foreach (var step in HoldSteps) if (step > current + 0.001f) return step;
        return HoldSteps[0];
    }

    internal void SetWithGame(int index, bool withGame)
    {
        var entry = _entries[index];
        entry.WithGame = withGame;
        if (withGame) _stored[entry.FullId + GameSuffix] = BothText;
        else _stored.Remove(entry.FullId + GameSuffix);
        Version++;
    }

    internal void Reset(int index)
    {
        // Each call removes its own stored line once the value matches the default.
        Set(index, _entries[index].Default);
        SetMode(index, _entries[index].DefaultMode);
        SetHold(index, DefaultHold);
        SetWindow(index, DefaultWindow);
        SetWithGame(index, false);
    }

    internal void ResetAll()
    {
        foreach (var entry in _entries)
        {
            entry.Custom = null;
            entry.CustomMode = null;
            entry.CustomHold = null;
            entry.CustomWindow = null;
            entry.WithGame = false;
            _stored.Remove(entry.FullId);
            _stored.Remove(entry.FullId + ModeSuffix);
            _stored.Remove(entry.FullId + HoldSuffix);
            _stored.Remove(entry.FullId + DoubleSuffix);
            _stored.Remove(entry.FullId + GameSuffix);
        }
        Version++;
    }

    // Two bindings clash when they use the same key and their contexts could both be entered at
    // once.  An empty context is reachable from anywhere, so it takes part with everything.
    internal static bool Overlap(string a, string b) =>
        a.Length == 0 || b.Length == 0 || string.Equals(a, b, StringComparison.Ordinal);

    // A Tap and a Hold on the same key are told apart by waiting the configured time, so they are
    // not a clash at all -- unless the Hold is the shorter of the two, which the Tap's own wait
    // would swallow: then the Hold is the one that can never be reached.
    private bool Split(Entry a, Entry b)
    {
        // A Tap beside a Double on the same key always waits out the window, so the two never fire
        // together.
        if (a.Mode == KeyMode.Double && b.Mode == KeyMode.Tap || a.Mode == KeyMode.Tap && b.Mode == KeyMode.Double) return true;
        // Swaps the pair so that a Tap always comes first in the check below.
        if (a.Mode == KeyMode.Hold && b.Mode == KeyMode.Tap) (a, b) = (b, a);
        return a.Mode == KeyMode.Tap && b.Mode == KeyMode.Hold && HoldOf(a) <= HoldOf(b);
    }

    // The actions another one would fire together with, when it presses and the other would press
    // too.  Returns an empty list for no key and for none that overlaps.
    internal int Conflicts(int index, List<int> into)
    {
        into.Clear();
        var entry = _entries[index];
        var chord = entry.Effective;
        if (chord.IsNone) return 0;
        for (var i = 0; i < _entries.Count; i++)
        {
            if (i == index) continue;
            var other = _entries[i];
            // The check runs from this entry's side only; Split tests both orders of Tap and
            // Double.
            if (other.Effective == chord && Overlap(entry.Context, other.Context) && !Split(entry, other)) into.Add(i);
        }
        return into.Count;
    }

    // Records that a screen reads raw keys and mouse rather than trigger actions.
    internal void TakeGameInput(string context)
    {
        // Bumps the version only for a context that is new.
        if (!string.IsNullOrEmpty(context) && _takesGameInput.Add(context)) Version++;
    }

    private readonly HashSet<string> _takesGameInput = new(StringComparer.Ordinal);

    private bool TakesGameInput(Entry entry) => entry.Context.Length > 0 && _takesGameInput.Contains(entry.Context);

    internal bool HandsBack(int index) => !_entries[index].WithGame && CanHandBack(index);

    internal bool CanHandBack(int index)
    {
        var entry = _entries[index];
        var chord = entry.Effective;
        if (chord.IsNone || !KeyModeSet.HandsBack(entry.Mode) || TakesGameInput(entry)) return false;
        for (var i = 0; i < _entries.Count; i++)
            if (i != index && string.Equals(_entries[i].Effective.Key, chord.Key, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    // The game's own actions on the same key.  One whose binding fires on pressing is left out
    // when the key is handed back to the game anyway.
    internal int GameConflicts(int index, IReadOnlyList<(string Action, string Key, bool RunsOnDown)> game, List<string> into)
    {
        into.Clear();
        var chord = _entries[index].Effective;
        if (chord.IsNone || TakesGameInput(_entries[index])) return 0;
        var willHand = HandsBack(index);
        foreach (var (action, key, onDown) in game)
        {
            // Compared by key name only, ignoring case and modifiers.
            if (!string.Equals(key, chord.Key, StringComparison.OrdinalIgnoreCase)
                || (willHand && onDown)
                || into.Contains(action)) continue;
            into.Add(action);
        }
        return into.Count;
    }
}
