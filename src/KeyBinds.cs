using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One key action's own binding: `Pressed` fires once the moment the key goes down, `Held` while it is down,
/// `Released` once the moment it comes back up. A binding can be changed by the player and is remembered in
/// ForgeUI's own key bindings file.
/// </summary>
public sealed class KeyAction
{
    internal readonly UIKitMod Mod;
    internal readonly int Index;
    /// <summary>
    /// KeyGesture is stored in this field and mutated through it. If it is a struct, copying it
    /// elsewhere would lose its steps.
    /// </summary>
    internal KeyGesture Pulse;
    internal int Code;
    internal int OwnMod;
    internal float TapWait;
    /// <summary>
    /// 0 means not driven, 1 means held by code, and 2 means released but not yet read once.
    /// </summary>
    private int _driven;

    // The display name, cached against the bindings' version and the interface language.
    internal string ShownName;
    internal int ShownVersion = -1;
    internal string ShownLanguage = "";

    internal KeyAction(UIKitMod mod, int index)
    {
        Mod = mod;
        Index = index;
    }

    /// <summary>The action's full id, as it appears in the key bindings file.</summary>
    public string Id => KeyBinds.Book[Index].FullId;

    /// <summary>How this action's key acts.</summary>
    public KeyMode Mode => KeyBinds.Book[Index].Mode;

    /// <summary>The key chord this action is currently bound to.</summary>
    public KeyChord Chord => KeyBinds.Book[Index].Effective;

    /// <summary>True the frame the key goes down.</summary>
    public bool Pressed
    {
        get
        {
            KeyBinds.Sync();
            return Pulse.Pressed;
        }
    }

    /// <summary>True while the key stays down.</summary>
    public bool Held
    {
        get
        {
            KeyBinds.Sync();
            return Pulse.Held;
        }
    }

    /// <summary>True the frame the key comes back up.</summary>
    public bool Released
    {
        get
        {
            KeyBinds.Sync();
            return Pulse.Released;
        }
    }

    /// <summary>
    /// The toggle state of the action, flipped by the key and settable by hand.
    /// </summary>
    public bool On
    {
        get
        {
            KeyBinds.Sync();
            return Pulse.On;
        }
        set => Pulse.On = value;
    }

    /// <summary>The key this action is bound to, as the player reads it.</summary>
    public string Name => KeyBinds.NameOf(this);

    /// <summary>
    /// Hold this action's key down from code rather than from the player's hand, read as
    /// <see cref="Pressed"/> and <see cref="Held"/> until released.
    /// </summary>
    public void HoldDriven()
    {
        _driven = 1;
    }

    /// <summary>
    /// Release what <see cref="HoldDriven"/> held, read as <see cref="Released"/> on the next reading.
    /// </summary>
    public void ReleaseDriven()
    {
        // A release without a hold is ignored, so an action that was never driven never reports a
        // spurious Released.
        if (_driven == 1)
        {
            _driven = 2;
        }
    }

    internal bool Driven => _driven != 0;

    /// <summary>
    /// One frame's reading of the driven state: `true` while it is held, `false` once released, after which
    /// the action is no longer driven.
    /// </summary>
    internal bool DrivenDown()
    {
        bool down = _driven == 1;
        if (_driven == 2)
        {
            _driven = 0;
        }

        return down;
    }

    /// <summary>The bindings' version number, ever rising: a mod that caches a resolved key notices a change through it.</summary>
    public static int Version => KeyBinds.Book.Version;
}

/// <summary>
/// ForgeUI's own key bindings: every action's key, the timings, and the file they are remembered in.
/// </summary>
internal static class KeyBinds
{
    /// <summary>
    /// Known is passed in as a method group. It is a static method, so it exists before this static
    /// field is initialised.
    /// </summary>
    internal static readonly KeyBindBook Book = new KeyBindBook(Known);
    internal static readonly List<KeyAction> Actions = new List<KeyAction>();
    internal static readonly KeyCapture Capture = new KeyCapture();

    private static int _frame = -1;
    private static int _codesVersion = -1;
    private static string _path;
    private static ConfigEntry<float> _longPress;
    private static ConfigEntry<float> _doublePress;
    private static KeyCode[] _candidates = Array.Empty<KeyCode>();

    /// <summary>Unity's own name of a key, or null when the name is no keyboard key.</summary>
    internal static string Known(string name)
    {
        // IsDefined rejects numeric strings that parse to values with no named key.
        if (!Enum.TryParse<KeyCode>(name, true, out KeyCode code) || !Enum.IsDefined(typeof(KeyCode), code) || code == KeyCode.None)
        {
            return null;
        }

        string canonical = code.ToString();
        // Joystick names are turned away, so only keyboard and mouse keys can be bound.
        return canonical.StartsWith("Joystick", StringComparison.Ordinal) ? null : canonical;
    }

    /// <summary>
    /// Each time is clamped to its range even if the settings file holds something out of range,
    /// and the default is used until Load binds the setting.
    /// </summary>
    private static float LongPress => Math.Clamp(_longPress?.Value ?? 0.25f, 0.1f, 1f);
    private static float DoublePress => Math.Clamp(_doublePress?.Value ?? 0.3f, 0.1f, 0.6f);

    /// <summary>Binds the two timing settings and reads the key bindings file from the given config folder.</summary>
    internal static void Load(string configFolder)
    {
        _longPress = ForgeCore.Settings.Bind("EvtaNix.ForgeUI", "Keys", "LongPressSeconds", 0.25f, "How long a key must be held to count as a long press (Hold), in seconds, 0.1 to 1, for every action without its own time in the key settings; a shorter press is a tap (Tap) and goes to the game's own action on that key when the Forge action does not take taps.");
        Book.DefaultHold = LongPress;
        _doublePress = ForgeCore.Settings.Bind("EvtaNix.ForgeUI", "Keys", "DoublePressSeconds", 0.3f, "How far apart the two presses of a double press (Double) may be, in seconds, 0.1 to 0.6, for every action without its own time in the key settings.");
        Book.DefaultWindow = DoublePress;

        _path = Path.Combine(configFolder, "EvtaNix.ForgeUI.keys.cfg");
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            List<string> rejected = new List<string>();
            Book.Load(File.ReadAllText(_path), rejected);
            foreach (string reason in rejected)
            {
                Plugin.Error("ui-key-bindings-file-that-line-ignored", "Key bindings file " + _path + ": " + reason + "; that line is ignored.");
            }
        }
        catch (Exception error)
        {
            Plugin.Error("ui-key-bindings-file", "Key bindings file " + _path + " could not be read; every action uses its default key: " + error);
        }
    }

    private static void Save()
    {
        // Nothing is written before Load has set the path.
        if (_path == null)
        {
            return;
        }

        try
        {
            Store.WriteText(_path, Book.Save());
        }
        catch (Exception error)
        {
            Plugin.Error("ui-key-bindings-could-not-be-saved", "Key bindings could not be saved to " + _path + ": " + error);
        }
    }

    /// <summary>Adds one action for a mod; null when it could not be registered.</summary>
    internal static KeyAction Add(UIKitMod mod, string name, string nameKey, string groupKey, string defaultKey, KeyMode mode, string context, KeyModes allowed)
    {
        PatchGroups.Ensure(PatchGroup.Settings);
        int index = Book.Register(mod.Id, name, nameKey, groupKey, defaultKey, mode, allowed, context, out string error);
        if (index < 0)
        {
            Plugin.Error("ui-key-action-not-added", mod.Id + ": key action not added: " + error + ".");
            return null;
        }

        KeyAction action = new KeyAction(mod, index);
        Actions.Add(action);
        return action;
    }

    internal static void Set(int index, KeyChord chord)
    {
        KeyBindBook.Entry entry = Book[index];
        if (chord == entry.Effective)
        {
            return;
        }

        Book.Set(index, chord);
        Save();
    }

    internal static void CycleMode(int index)
    {
        KeyBindBook.Entry entry = Book[index];
        KeyMode next = KeyModeSet.Next(entry.Allowed, entry.Mode);
        if (next == entry.Mode || !Book.SetMode(index, next))
        {
            return;
        }

        Save();
    }

    internal static void CycleHold(int index)
    {
        Book.SetHold(index, Book.NextHold(index));
        Save();
    }

    internal static void CycleWindow(int index)
    {
        Book.SetWindow(index, Book.NextWindow(index));
        Save();
    }

    internal static void ToggleWithGame(int index)
    {
        Book.SetWithGame(index, !Book[index].WithGame);
        Save();
    }

    internal static void ResetAll()
    {
        bool any = false;
        for (int i = 0; i < Book.Count; i++)
        {
            any |= Book[i].Custom != null || Book[i].CustomMode != null || Book[i].CustomHold != null || Book[i].CustomWindow != null || Book[i].WithGame;
        }

        if (!any)
        {
            return;
        }

        Book.ResetAll();
        Save();
    }

    /// <summary>Reads the keyboard for every action, at most once a frame.</summary>
    internal static void Sync()
    {
        int frame = Time.frameCount;
        if (frame == _frame)
        {
            return;
        }

        _frame = frame;

        float doublePress = DoublePress;
        // A change to the double-press setting forces the codes to be rebuilt below, which also
        // drops every action's gesture state.
        if (doublePress != Book.DefaultWindow)
        {
            Book.DefaultWindow = doublePress;
            _codesVersion = -1;
        }

        if (_codesVersion != Book.Version)
        {
            Codes();
        }

        if (Actions.Count == 0)
        {
            return;
        }

        bool capturing = Capture.Active;
        // While capturing, the modifiers read as none. Every action is stepped as up in that state
        // anyway.
        KeyMods held = capturing ? KeyMods.None : HeldMods();
        float now = Frame.UnscaledTime;

        Book.DefaultHold = LongPress;
        for (int i = 0; i < Actions.Count; i++)
        {
            KeyAction action = Actions[i];
            KeyMode mode = Book[action.Index].Mode;
            float hold = Book.TimeOf(action.Index);

            // A driven action is read from its driver alone.
            if (action.Driven)
            {
                action.Pulse.Step(action.DrivenDown(), mode, now, hold, action.TapWait);
                continue;
            }

            // While a key is being captured, or with no key bound, the action reads as up.
            if (capturing || action.Code == 0)
            {
                action.Pulse.Step(false, mode, now, hold, action.TapWait);
                continue;
            }

            // The key's own modifier is left out when comparing the held modifiers with the chord's.
            bool on = UnityEngine.Input.GetKey((KeyCode)action.Code) && ((int)held & ~action.OwnMod) == (int)Book[action.Index].Effective.Mods;
            action.Pulse.Step(on, mode, now, hold, action.TapWait);
        }
    }

    /// <summary>
    /// One frame's reading of the keys, and the keys handed back to the game.
    /// </summary>
    internal static void Update()
    {
        Sync();
        KeyHandBack.Update();
    }

    private static KeyMods HeldMods()
    {
        KeyMods mods = KeyMods.None;
        if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl))
        {
            mods |= KeyMods.Ctrl;
        }

        if (UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift))
        {
            mods |= KeyMods.Shift;
        }

        if (UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt) || UnityEngine.Input.GetKey(KeyCode.AltGr))
        {
            mods |= KeyMods.Alt;
        }

        return mods;
    }

    private static void Codes()
    {
        _codesVersion = Book.Version;
        foreach (KeyAction action in Actions)
        {
            KeyChord chord = Book[action.Index].Effective;
            action.Code = chord.IsNone || !Enum.TryParse<KeyCode>(chord.Key, out KeyCode code) ? 0 : (int)code;
            action.OwnMod = (int)KeyChords.ModOf(chord.Key);
            action.TapWait = Book.TapWait(action.Index);
            // A binding change resets every gesture, so no half-finished press carries over to the
            // new key.
            action.Pulse.Drop();
        }
    }

    /// <summary>An action's display name, in the current interface language.</summary>
    internal static string NameOf(KeyAction action)
    {
        string language = UITexts.Language;
        // The cache is checked against the language as well, because the text for no key comes
        // from the interface language.
        if (action.ShownName != null && action.ShownVersion == Book.Version && action.ShownLanguage == language)
        {
            return action.ShownName;
        }

        action.ShownVersion = Book.Version;
        action.ShownLanguage = language;
        return action.ShownName = Display(Book[action.Index].Effective);
    }

    /// <summary>One chord as the player reads it: "Ctrl+Shift+K", "K", or the text for none.</summary>
    internal static string Display(KeyChord chord)
    {
        if (chord.IsNone)
        {
            return UIKit.Mod("EvtaNix.ForgeUI").Text("keys.none");
        }

        string text = "";
        if ((chord.Mods & KeyMods.Ctrl) != 0)
        {
            text += "Ctrl+";
        }

        if ((chord.Mods & KeyMods.Shift) != 0)
        {
            text += "Shift+";
        }

        if ((chord.Mods & KeyMods.Alt) != 0)
        {
            text += "Alt+";
        }

        return text + (Enum.TryParse<KeyCode>(chord.Key, out KeyCode code) ? UIKitKeys.Name(code) : chord.Key);
    }

    // The modifier keys, read apart from the main key while capturing.
    private static readonly KeyCode[] Modifiers = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr };

    /// <summary>Starts capturing a new key chord.</summary>
    internal static void BeginCapture()
    {
        // The key list is built once, on the first capture, and reused after that.
        if (_candidates.Length == 0)
        {
            _candidates = Candidates();
        }

        Capture.Begin();
        for (int i = 0; i < Actions.Count; i++)
        {
            // Dropped so no action is left holding a key down while the capture runs.
            Actions[i].Pulse.Drop();
        }
    }

    /// <summary>One frame's step of the capture: the main key and modifiers pressed or released this frame.</summary>
    internal static KeyCapture.Result StepCapture()
    {
        string main = null;
        string pressed = null;
        string released = null;
        if (UnityEngine.Input.anyKeyDown)
        {
            // The first candidate in enum order wins when several keys go down in one frame.
            foreach (KeyCode code in _candidates)
            {
                if (UnityEngine.Input.GetKeyDown(code))
                {
                    main = code.ToString();
                    break;
                }
            }
        }

        foreach (KeyCode modifier in Modifiers)
        {
            if (pressed == null && UnityEngine.Input.GetKeyDown(modifier))
            {
                pressed = modifier.ToString();
            }

            if (released == null && UnityEngine.Input.GetKeyUp(modifier))
            {
                released = modifier.ToString();
            }
        }

        return Capture.Step(UnityEngine.Input.anyKey, main, pressed, released, HeldMods());
    }

    private static KeyCode[] Candidates()
    {
        List<KeyCode> codes = new List<KeyCode>();
        foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
        {
            // The enum has aliases with equal values; the Contains check keeps each value only
            // once.
            if (code == KeyCode.None || Array.IndexOf(Modifiers, code) >= 0 || code.ToString().StartsWith("Joystick", StringComparison.Ordinal) || codes.Contains(code))
            {
                continue;
            }

            codes.Add(code);
        }

        return codes.ToArray();
    }
}
