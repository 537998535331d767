// Stand-in for the game: its input map. InputMapper keeps the keyboard-and-mouse bindings in a plain
// array the host may change; the game's button reads go through GameInput.Override first (the hook
// point ForgeCore's input leases use to hold an action up or press it), then through the bindings to
// the engine's input.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

/// <summary>The game's input actions.</summary>
public enum InputAction
{
    None,
    CharacterForward,
    CharacterBackward,
    CharacterLeft,
    CharacterRight,
    CharacterJump,
    CharacterCrouch,
    CharacterAttack,
    Walk,
    Run,
    FireWeaponPrimary,
    FireWeaponSecondary,
    FireWeaponThird,
    ReloadWeapon,
    InteractPrimary,
    InteractSecondary,
    InteractTertiary,
    ToggleFlashlight,
    Ping,
    Hack,
    PlaceMine,
    ResourcePack,
    ToolPack,
    PreviousPack,
    NextPack,
    SelectMelee,
    SelectStandard,
    SelectSpecial,
    SelectTool,
    SelectResourcePack,
    SelectConsumable,
    SelectHackingTool,
    SelectPrimaryItem,
    SelectSecondaryItem,
    SelectTertiaryItem,
    SelectQuickItem,
    FocusModeToggle,
    Inventory,
    Customize,
    EnterMenuType,
    EnterRundown,
    EnterCorpSelect,
    EnterSynchronize,
    EnterGame,
    ModeActionToggle,
    EnterNavigationInfo,
    EnterMarkerPlacingMode,
    EnterLookPingMode,
    SetPointerPosition,
    TrackedPointerMove,
    MovePositiveX,
    MoveNegativeX,
    MovePositiveY,
    MoveNegativeY,
    Mouse0,
    MenuToggle,
    ToggleMap,
    QuitDialog,
    TextChat,
    PushToTalk,
}

/// <summary>How an action reads: a button, an axis, or an axis made of two buttons.</summary>
public enum InputType
{
    Button,
    Axis,
    TwoAxis,
}

public enum InputMapperDevice
{
    Keyboard,
    Mouse,
}

/// <summary>One binding of the keyboard-and-mouse map (and the data a key-binding settings row edits).</summary>
public partial class InputMapKeyMouseData : Il2CppSystem.Object
{
    public InputAction action;
    public InputType type;
    public InputMapperDevice device;
    public KeyCode keycode;
    public int mouseButtonIndex = -1;
    public bool axisPosIsMouseButton;
    public int axisPosMouseButtonIndex = -1;
    public KeyCode axisPosKeycode;
    public bool axisNegIsMouseButton;
    public int axisNegMouseButtonIndex = -1;
    public KeyCode axisNegKeycode;

    public static InputMapKeyMouseData Key(InputAction action, KeyCode key)
        => new() { action = action, type = InputType.Button, device = InputMapperDevice.Keyboard, keycode = key };

    public static InputMapKeyMouseData MouseButton(InputAction action, int index)
        => new() { action = action, type = InputType.Button, device = InputMapperDevice.Mouse, mouseButtonIndex = index };

    public static InputMapKeyMouseData Axis(InputAction action, KeyCode positive, KeyCode negative)
        => new()
        {
            action = action, type = InputType.TwoAxis, device = InputMapperDevice.Keyboard,
            axisPosKeycode = positive, axisNegKeycode = negative,
        };
}

/// <summary>
/// The hook the game's button reads consult first (stand-in only): null leaves the reading to the
/// bindings, true holds the action pressed, false holds it up.
/// </summary>
public static partial class GameInput
{
    public static Func<InputAction, bool?>? Override;
}

public partial class InputMapper : Il2CppSystem.Object
{
    public static InputMapper? Current { get; set; }

    /// <summary>The keyboard-and-mouse bindings; the host may replace or edit them.</summary>
    public Il2CppReferenceArray<InputMapKeyMouseData> m_currentKeyMouseMap = DefaultKeyMouseMap();

    /// <summary>Whether the game keeps the mouse locked to the view.</summary>
    public bool m_mouseLocked;

    // The last frame's forced state of each action, so a forced press gives one Down edge.
    private static readonly Dictionary<InputAction, (int Frame, bool Held, bool Before)> Forced = new();

    /// <summary>The game's default keyboard-and-mouse bindings.</summary>
    public static InputMapKeyMouseData[] DefaultKeyMouseMap() =>
    [
        InputMapKeyMouseData.Axis(InputAction.MovePositiveY, KeyCode.W, KeyCode.S),
        InputMapKeyMouseData.Axis(InputAction.MovePositiveX, KeyCode.D, KeyCode.A),
        InputMapKeyMouseData.Key(InputAction.CharacterForward, KeyCode.W),
        InputMapKeyMouseData.Key(InputAction.CharacterBackward, KeyCode.S),
        InputMapKeyMouseData.Key(InputAction.CharacterLeft, KeyCode.A),
        InputMapKeyMouseData.Key(InputAction.CharacterRight, KeyCode.D),
        InputMapKeyMouseData.Key(InputAction.CharacterJump, KeyCode.Space),
        InputMapKeyMouseData.Key(InputAction.CharacterCrouch, KeyCode.LeftControl),
        InputMapKeyMouseData.Key(InputAction.Run, KeyCode.LeftShift),
        InputMapKeyMouseData.MouseButton(InputAction.FireWeaponPrimary, 0),
        InputMapKeyMouseData.MouseButton(InputAction.FireWeaponSecondary, 1),
        InputMapKeyMouseData.Key(InputAction.CharacterAttack, KeyCode.Q),
        InputMapKeyMouseData.Key(InputAction.ReloadWeapon, KeyCode.R),
        InputMapKeyMouseData.Key(InputAction.InteractPrimary, KeyCode.E),
        InputMapKeyMouseData.Key(InputAction.ToggleFlashlight, KeyCode.F),
        InputMapKeyMouseData.MouseButton(InputAction.Ping, 2),
        InputMapKeyMouseData.Key(InputAction.SelectStandard, KeyCode.Alpha1),
        InputMapKeyMouseData.Key(InputAction.SelectSpecial, KeyCode.Alpha2),
        InputMapKeyMouseData.Key(InputAction.SelectTool, KeyCode.Alpha3),
        InputMapKeyMouseData.Key(InputAction.SelectResourcePack, KeyCode.Alpha4),
        InputMapKeyMouseData.Key(InputAction.SelectConsumable, KeyCode.Alpha5),
        InputMapKeyMouseData.Key(InputAction.SelectMelee, KeyCode.Alpha6),
        InputMapKeyMouseData.Key(InputAction.SelectHackingTool, KeyCode.Alpha7),
        InputMapKeyMouseData.Key(InputAction.ToggleMap, KeyCode.Tab),
        InputMapKeyMouseData.Key(InputAction.MenuToggle, KeyCode.Escape),
        InputMapKeyMouseData.Key(InputAction.TextChat, KeyCode.Return),
        InputMapKeyMouseData.Key(InputAction.PushToTalk, KeyCode.V),
    ];

    /// <summary>The first binding of an action in the current map, or null.</summary>
    public static InputMapKeyMouseData? Binding(InputAction action)
    {
        var map = Current?.m_currentKeyMouseMap;
        if (map == null) return null;
        for (var i = 0; i < map.Length; i++)
            if (map[i] != null && map[i].action == action) return map[i];
        return null;
    }

    /// <summary>The key or button an action is bound to, as the game names it; empty when unbound.</summary>
    public static string GetBindingName(InputAction action)
    {
        var data = Binding(action);
        if (data == null) return "";
        if (data.type == InputType.TwoAxis)
            return data.axisPosIsMouseButton ? CellSettingGlobals.GetMouseButtonName(data.axisPosMouseButtonIndex) : KeyName(data.axisPosKeycode);
        return data.device == InputMapperDevice.Mouse
            ? CellSettingGlobals.GetMouseButtonName(data.mouseButtonIndex)
            : KeyName(data.keycode);
    }

    private static string KeyName(KeyCode key)
    {
        if (key == KeyCode.None) return "";
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)key - (int)KeyCode.Alpha0).ToString();
        return key.ToString().ToUpperInvariant();
    }

    // ---- the game's reads ----

    public static bool GetButton(InputAction action) => Forcing(action) is { } forced ? forced : RawHeld(action);

    private static bool? Forcing(InputAction action)
    {
        var forced = GameInput.Override?.Invoke(action);
        var frame = Time.frameCount;
        if (!Forced.TryGetValue(action, out var seen) || seen.Frame != frame)
        {
            var before = seen.Frame == frame - 1 && seen.Held;
            Forced[action] = (frame, forced == true, before);
        }
        return forced;
    }

    private static bool RawHeld(InputAction action)
    {
        var data = Binding(action);
        if (data == null) return false;
        return data.device == InputMapperDevice.Mouse
            ? data.mouseButtonIndex >= 0 && UnityEngine.Input.GetMouseButton(data.mouseButtonIndex)
            : data.keycode != KeyCode.None && UnityEngine.Input.GetKey(data.keycode);
    }
}

/// <summary>Names the settings pages show for input.</summary>
public static partial class CellSettingGlobals
{
    public static string GetMouseButtonName(int index) => index switch
    {
        0 => "LMB",
        1 => "RMB",
        2 => "MMB",
        < 0 => "",
        _ => "MB" + (index + 1),
    };
}
