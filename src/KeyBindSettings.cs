using System;
using System.Collections.Generic;
using System.Globalization;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;
internal static class KeyBindSettings
{
    // What a row shows when its setting does not apply.
    private const string NotApplicable = "-";

    internal static readonly PageRows Group = new KeyRows();

    // The mods' key actions on the game's key-mapping page.
    private sealed class KeyRows : PageRows
    {
        internal override PageBuilder Builder => PageBuilder.KeyMapping;
        internal override CellMenu.eSettingsSubMenuId Page => CellMenu.eSettingsSubMenuId.AA_KeyMapping;
        internal override string Owner => "the mods' key actions";

        internal override void Append(CellMenu.CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> content)
            => AddRows(window, content);

        internal override void PageReset() => KeyBinds.ResetAll();
        internal override void Update() => KeyBindSettings.Update();
    }

    private enum RowKind
    {
        Key,
        Mode,
        Hold,
        Window,
        Game,
    }

    private sealed class Row
    {
        internal CellMenu.CM_SettingsItem Item;
        internal int Action = -1;
        internal KeyBox Box; // Group rows have none.
        internal string Group = "";
        internal string Mod = "";
        internal RowKind Kind;
        internal nint Route; // The row's press route, undone on reset.
    }
    private struct KeyBox
    {
        internal TMPro.TextMeshPro Text;
        internal SpriteRenderer Background;
        internal Color Active;
        internal Color Idle;
    }
    private static readonly List<Row> Rows = new();
    private static CellMenu.CM_ScrollWindow _window;
    private static Row _capturing;
    /// <summary>
    /// -1 means no page built since the last reset.
    /// </summary>
    private static int _builtCount = -1; // The book's action count when the game built its page - fixed; a book grown past it gets no rows and the late warning below.
    private static int _shownVersion = -1; // The book version the rows were last redrawn for.
    private static float _nextGameRead = float.NegativeInfinity; // When the game's own table is read next.
    private static int _doneFrame = -1;
    private static bool _lateReported;
    private static string _shownLanguage = "";
    // The game's keyboard key rows, kept from the build, for the buttons the game sees now.
    private static readonly List<(CellMenu.CM_SettingsItem Item, CellMenu.CM_SettingKeyBindingField Field)> GameRows = new();
    private static readonly Dictionary<(InputAction, bool), string> GameNames = new(); // Its own label for each of those buttons.
    private static readonly List<(string Name, string Key, bool Button)> Game = new();
    private static readonly List<int> Others = new();
    private static readonly List<string> GameHits = new();

    private static void Update()
    {
        if (_window == null || _window.WasCollected) return;
        try
        {
            // Reported once per built page.
            if (_builtCount >= 0 && _builtCount != KeyBinds.Book.Count && !_lateReported)
            {
                // The game built its key rows once; a key action registered after that gets no row, so it is reported.
                _lateReported = true;
                Plugin.Error("ui-key-action-s-were-added", "Key action(s) were added after the game built its settings page and are not listed there (" + (KeyBinds.Book.Count - _builtCount) + " of " + KeyBinds.Book.Count + "); register key actions in the package's Load. They keep their saved keys (EvtaNix.ForgeUI.keys.cfg).");
            }
            if (Rows.Count == 0) return;
            if (_capturing != null)
            {
                Capture();
            }
            var shown = _window.gameObject.activeInHierarchy;
            var now = Frame.UnscaledTime;
            // A hidden page keeps its last read and is not refreshed on timing.
            var read = shown && now >= _nextGameRead; // The game's side is read once a second while shown, not every frame.
            if (read) _nextGameRead = now + 1f;
            if (read || _shownVersion != KeyBinds.Book.Version || _shownLanguage != UITexts.Language) Refresh(read);
        }
        catch (Exception failure) { Plugin.Error("ui-key-settings-rows-failed-update", "The key settings rows failed to update: " + failure); }
    }

    // Copies one of the game's key rows for a header, each mod's group and each key action with the rows its modes open, sorted by mod and group so the order stays stable.
    private static void AddRows(CellMenu.CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> content)
    {
        // A rebuilt page drops every earlier row, route and capture first.
        Reset();
        _window = window;
        _builtCount = KeyBinds.Book.Count;
        CellMenu.CM_SettingsItem template = null;
        for (var i = 0; i < content.Count; i++)
        {
            var item = content[i]?.TryCast<CellMenu.CM_SettingsItem>();
            var field = item == null ? null : item.GetComponentInChildren<CellMenu.CM_SettingKeyBindingField>(true);
            if (item == null || field == null) continue;
            // The first row with a key field is the one copied for every mod row.
            template ??= item;
            GameRows.Add((item, field));
        }
        // With no key actions the game's rows are still kept, but nothing is added.
        if (_builtCount == 0) return;
        if (template == null)
        {
            Plugin.Error("ui-games-keyboard-key-page", "The game's keyboard key page has no key row to copy; the mods' key actions are not listed and keep their saved keys (EvtaNix.ForgeUI.keys.cfg).");
            return;
        }

        var order = new List<int>();
        for (var i = 0; i < KeyBinds.Book.Count; i++) order.Add(i);
        order.Sort((a, b) =>
        {
            var x = KeyBinds.Book[a];
            var y = KeyBinds.Book[b];
            var compare = string.CompareOrdinal(x.Mod, y.Mod);
            if (compare == 0) compare = string.CompareOrdinal(x.GroupKey, y.GroupKey);
            // Ties fall back to the registration index, so the sort is deterministic.
            return compare == 0 ? a.CompareTo(b) : compare;
        });
        SettingsPages.CopyRows(Group, template, "ForgeUI.KeyRows", content, holder =>
        {
            // A header row first, then for each mod and group a group row over its actions' rows.
            Rows.Add(Copy(template, holder, -1, "", "", RowKind.Key));
            string mod = null;
            string group = null;
            foreach (var entry in order)
            {
                var action = KeyBinds.Book[entry];
                if (action.Mod != mod || action.GroupKey != group)
                {
                    mod = action.Mod;
                    group = action.GroupKey;
                    Rows.Add(Copy(template, holder, -1, mod, group, RowKind.Key)); // The group row.
                }
                Rows.Add(Copy(template, holder, entry, action.Mod, action.GroupKey, RowKind.Key));
                // A mode row is only added when stepping from the default mode reaches a different
                // one.
                if (KeyModeSet.Next(action.Allowed, action.DefaultMode) != action.DefaultMode) Rows.Add(Copy(template, holder, entry, action.Mod, action.GroupKey, RowKind.Mode)); // Only where there is a mode to choose.
                if ((action.Allowed & (KeyModes.Tap | KeyModes.Hold)) != 0)
                    Rows.Add(Copy(template, holder, entry, action.Mod, action.GroupKey, RowKind.Hold));
                if ((action.Allowed & KeyModes.Double) != 0) Rows.Add(Copy(template, holder, entry, action.Mod, action.GroupKey, RowKind.Window)); // How long a double press waits.
                if ((action.Allowed & (KeyModes.Tap | KeyModes.Hold | KeyModes.Double)) != 0) Rows.Add(Copy(template, holder, entry, action.Mod, action.GroupKey, RowKind.Game));
            }
            return Rows.ConvertAll(row => row.Item);
        });
        // Forces the next Update to draw the new rows.
        _shownVersion = -1;
    }

    // A copy of the game's key row with its key field swapped for a plain box; a group row shows its label only.
    private static Row Copy(CellMenu.CM_SettingsItem template, Transform holder, int action, string mod, string group, RowKind kind)
    {
        var go = UnityEngine.Object.Instantiate(template.gameObject, holder);
        go.name = action < 0
            ? $"ForgeUI.KeyGroup.{mod}.{group}"
            : (kind == RowKind.Key ? "ForgeUI.Key." : "ForgeUI.Key" + kind + ".") + KeyBinds.Book[action].FullId;
        // Localisation is stripped so the game does not overwrite the titles set here.
        NativeUi.StripLocalization(go);
        var item = go.GetComponent<CellMenu.CM_SettingsItem>();
        var row = new Row { Item = item, Action = action, Kind = kind, Mod = mod, Group = group };
        var field = go.GetComponentInChildren<CellMenu.CM_SettingKeyBindingField>(true);
        var fieldObject = field == null ? null : field.gameObject;
        if (field != null)
        {
            row.Box = new KeyBox
            {
                Text = field.m_valueText,
                Background = field.m_background,
                Active = field.m_bgActive,
                Idle = field.m_bgNotActive,
            };
            // The copied field and its colliders are removed so the game's own key binding does
            // not react; the row's press route handles presses instead.
            foreach (var collider in field.GetComponents<Collider2D>()) UnityEngine.Object.DestroyImmediate(collider);
            UnityEngine.Object.DestroyImmediate(field);
        }
        if (action < 0)
        {
            // A group row hides its value display and has no box.
            if (item.m_inputAlign != null) item.m_inputAlign.gameObject.SetActive(false);
            else if (fieldObject != null) fieldObject.SetActive(false);
            // Clearing the box makes Show do nothing for group rows.
            row.Box = default;
        }
        row.Route = Input.Route(item, () => Press(row), null);
        return row;
    }

    private static void Reset()
    {
        if (_capturing != null)
        {
            KeyBinds.Capture.Stop();
            _capturing = null;
        }
        foreach (var row in Rows) Input.Unroute(row.Route);
        Rows.Clear();
        GameRows.Clear();
        GameNames.Clear();
        Game.Clear();
        _window = null;
        _builtCount = -1;
        _lateReported = false;
    }

    // A press on a key row starts capturing its key, giving up any other row's capture; a press on a mode, hold, window or game row steps its setting. Group rows and presses in the frame a capture ended do nothing.
    private static void Press(Row row)
    {
        // The press that ended a capture must not start a new one in the same frame.
        if (row.Action < 0 || Time.frameCount == _doneFrame) return;
        if (row.Kind != RowKind.Key)
        {
            if (_capturing != null) Stop(_capturing); // Any capture already waiting gives up first.
            if (row.Kind == RowKind.Mode) { KeyBinds.CycleMode(row.Action); return; }
            if (row.Kind == RowKind.Hold && UsesHold(row.Action)) { KeyBinds.CycleHold(row.Action); return; }
            if (row.Kind == RowKind.Window && KeyBinds.Book[row.Action].Mode == KeyMode.Double) { KeyBinds.CycleWindow(row.Action); return; }
            if (row.Kind == RowKind.Game && SharesGameButton(row.Action)) KeyBinds.ToggleWithGame(row.Action);
            return;
        }
        // The row being given up returns to its value; a press on the same row just restarts its
        // capture.
        if (_capturing != null && !ReferenceEquals(_capturing, row)) Show(_capturing, false); // Given up on one does not bind anything.
        _capturing = row;
        KeyBinds.BeginCapture();
        Show(row, true);
    }

    // Steps the open capture: binds, clears or gives up when it ends, and stops when its row is gone or hidden.
    private static void Capture()
    {
        var row = _capturing;
        // A row destroyed or hidden mid-capture ends the capture without binding.
        if (row.Item == null || row.Item.WasCollected || !row.Item.gameObject.activeInHierarchy) { Stop(row); return; }
        switch (KeyBinds.StepCapture())
        {
            case KeyCapture.Result.Bound:
                KeyBinds.Set(row.Action, KeyBinds.Capture.Chord);
                Stop(row);
                break;
            case KeyCapture.Result.Cleared:
                KeyBinds.Set(row.Action, KeyChord.None);
                Stop(row);
                break;
            case KeyCapture.Result.Cancelled:
                Stop(row);
                break;
        }
    }

    // Ends the capture; presses in this frame are ignored.
    private static void Stop(Row row)
    {
        KeyBinds.Capture.Stop();
        _capturing = null;
        // Recorded so Press ignores the rest of this frame.
        _doneFrame = Time.frameCount;
        if (row.Item != null && !row.Item.WasCollected) Show(row, false);
    }

    // The box in its capturing or idle colour, showing the prompt or the row's value.
    private static void Show(Row row, bool reading)
    {
        var box = row.Box;
        if (box.Background != null && !box.Background.WasCollected) box.Background.color = reading ? box.Active : box.Idle;
        if (box.Text != null && !box.Text.WasCollected) NativeUi.SetText(box.Text, reading ? UIKit.Mod("EvtaNix.ForgeUI").Text("keys.press") : Value(row));
    }

    private static string Value(Row row)
    {
        var ui = UIKit.Mod("EvtaNix.ForgeUI");
        var entry = KeyBinds.Book[row.Action];
        switch (row.Kind)
        {
            case RowKind.Mode: return ui.Text("keys.mode." + entry.Mode.ToString().ToLowerInvariant());
            // Seconds are formatted invariantly with at most two decimals, e.g. 0.5 or 1.25.
            case RowKind.Hold: return UsesHold(row.Action) ? ui.Text("keys.seconds", new object[] { KeyBinds.Book.HoldOf(row.Action).ToString("0.##", CultureInfo.InvariantCulture) }) : NotApplicable;
            case RowKind.Window: return entry.Mode == KeyMode.Double ? ui.Text("keys.seconds", new object[] { KeyBinds.Book.WindowOf(row.Action).ToString("0.##", CultureInfo.InvariantCulture) }) : NotApplicable; // The wait for a second press.
            case RowKind.Game:
                return SharesGameButton(row.Action) ? ui.Text(entry.WithGame ? "keys.game.both" : "keys.game.split") : NotApplicable;
            default: return KeyBinds.Display(entry.Effective);
        }
    }

    // Hold rows apply only to modes that defer.
    private static bool UsesHold(int action) => KeyModeSet.Defers(KeyBinds.Book[action].Mode);

    // Whether the action may hand back and its key is one of the game's buttons.
    private static bool SharesGameButton(int action)
    {
        if (!KeyBinds.Book.CanHandBack(action)) return false;
        var key = KeyBinds.Book[action].Effective.Key;
        foreach (var (_, buttonKey, button) in Game)
            if (button && string.Equals(buttonKey, key, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string GameTitle(UIKitMod ui, int action)
    {
        // A shared key's game row adds a hint on how its press is shared.
        var title = "    " + ui.Text("keys.game");
        if (!SharesGameButton(action)) return title;
        var entry = KeyBinds.Book[action];
        return title + "  " + ui.Text(entry.WithGame ? "keys.game.hint.both" : entry.Mode == KeyMode.Hold ? "keys.game.hint.hold" : entry.Mode == KeyMode.Double ? "keys.game.hint.double" : "keys.game.hint.tap");
    }

    // Reads the game's own table when asked or not yet read, then retitles the rows and redraws their boxes.
    private static void Refresh(bool readGame)
    {
        _shownVersion = KeyBinds.Book.Version;
        _shownLanguage = UITexts.Language;
        // An empty table is read even off the timer, so the first draw has the game's buttons.
        if (readGame || Game.Count == 0)
        {
            GameNames.Clear();
            foreach (var (item, field) in GameRows)
                if (!item.WasCollected && !field.WasCollected && field.m_data != null && item.m_title != null)
                    GameNames[(field.m_data.action, field.m_isNegCompOfTwoAxisValue)] = item.m_title.text;
            Game.Clear();
            foreach (var binding in GameKeys.All())
                Game.Add((GameNames.TryGetValue((binding.Action, binding.Negative), out var name) ? name : binding.Action.ToString(), binding.Key.ToString(), binding.Button));
        }
        var ui = UIKit.Mod("EvtaNix.ForgeUI");
        foreach (var row in Rows)
        {
            if (row.Item == null || row.Item.WasCollected || row.Item.m_title == null) continue;
            if (row.Action < 0)
            {
                // A header's title in capitals.
                var label = row.Mod.Length == 0
                    ? ui.Text("keys.forge")
                    : row.Group.Length > 0 ? UIKit.Mod(row.Mod).Texts.Text(row.Group) : row.Mod;
                NativeUi.SetText(row.Item.m_title, label.ToUpperInvariant());
                continue;
            }
            var action = KeyBinds.Book[row.Action];
            if (row.Kind != RowKind.Key)
            {
                // The padding indents these rows under their key row.
                NativeUi.SetText(row.Item.m_title, row.Kind == RowKind.Game ? GameTitle(ui, row.Action) : "    " + ui.Text(row.Kind == RowKind.Mode ? "keys.trigger" : row.Kind == RowKind.Window ? "keys.window" : "keys.hold"));
                Show(row, false);
                continue;
            }
            var name = RichText.Plain(UIKit.Mod(row.Mod).Texts.Text(action.NameKey));
            var hits = new List<string>();
            // Others and GameHits are filled by the conflict checks and read only when they report
            // a count.
            if (KeyBinds.Book.Conflicts(row.Action, Others) > 0)
                foreach (var other in Others) hits.Add(RichText.Plain(UIKit.Mod(KeyBinds.Book[other].Mod).Texts.Text(KeyBinds.Book[other].NameKey)));
            if (KeyBinds.Book.GameConflicts(row.Action, Game, GameHits) > 0)
                foreach (var hit in GameHits) hits.Add(RichText.Plain(hit));
            if (hits.Count > 0) name += "  <color=#" + ColorUtility.ToHtmlStringRGB(UIKitColors.Alert) + ">" + ui.Text("keys.conflict", new object[] { string.Join(" / ", hits) }) + "</color>"; // Conflicts spelt out in the alert colour.
            NativeUi.SetText(row.Item.m_title, name);
            // A capturing row keeps its prompt instead of its value.
            if (ReferenceEquals(row, _capturing)) continue;
            Show(row, false);
        }
    }
}
