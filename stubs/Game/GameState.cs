// Stand-in for the game: its game-state, focus-state and checkpoint managers and the world-event
// manager. The state is plain static fields; the methods the plug-in and ForgeCore patch are real,
// not inlined, and do the game's plain part (setting the state the patches then read).
using System.Runtime.CompilerServices;
using GameData;
using UnityEngine;

/// <summary>The game's states, in the order a session passes through them.</summary>
public enum eGameStateName
{
    Startup,
    NoLobby,
    Lobby,
    Generating,
    ReadyToStartLevel,
    InLevel,
    ExpeditionFail,
    ExpeditionSuccess,
    AfterLevel,
}

public static partial class GameStateManager
{
    /// <summary>The state the game is in; ChangeState is the game's only writer.</summary>
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Startup;

    /// <summary>The state before the last change.</summary>
    public static eGameStateName PreviousStateName { get; private set; } = eGameStateName.Startup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eGameStateName state)
    {
        PreviousStateName = CurrentStateName;
        CurrentStateName = state;
    }
}

/// <summary>What has the player's input: the first-person view, a menu, a popup window, the map ...</summary>
public enum eFocusState
{
    Nothing,
    MainMenu,
    FPS,
    Map,
    ComputerTerminal,
    Dead,
    Inventory,
    GameChoice,
    WarpWarning,
    InGameMenu,
    CM_PageGear,
    CustomizeGear,
    POPUP_WINDOW,
}

public static partial class FocusStateManager
{
    public static eFocusState CurrentState { get; private set; } = eFocusState.Nothing;

    public static eFocusState PreviousState { get; private set; } = eFocusState.Nothing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eFocusState state, bool force = false)
    {
        if (!force && state == CurrentState) return;
        PreviousState = CurrentState;
        CurrentState = state;
    }
}

public static partial class CheckpointManager
{
    /// <summary>How many times a checkpoint was reloaded this session.</summary>
    public static int ReloadCount;

    /// <summary>The game reloads the level from its last checkpoint; here only the count moves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReloadCheckpoint()
    {
        ReloadCount++;
    }
}

/// <summary>The game's physics layers and their masks.</summary>
public static partial class LayerManager
{
    public const int LAYER_DEFAULT = 0;
    public const int LAYER_ENEMY = 13;
    public const int LAYER_PLAYER = 11;

    /// <summary>What blocks sight: the level's geometry (the default layer).</summary>
    public static int MASK_WORLD = 1 << LAYER_DEFAULT;
}

/// <summary>Runs the level's scripted events; the warden-intel part is what a host reaches.</summary>
public partial class WorldEventManager : Il2CppSystem.Object
{
    public static WorldEventManager? Current { get; set; }

    /// <summary>The seconds an intel line stays when its event gives none.</summary>
    public static float DefaultIntelDuration = 6f;

    /// <summary>Every event executed this level, in order.</summary>
    public readonly List<WardenObjectiveEventData> Executed = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ExecuteEvent(WardenObjectiveEventData data)
    {
        Current?.Executed.Add(data);
        var intel = data.WardenIntel?.ToString() ?? "";
        if (intel.Length == 0) return;
        var layer = GuiManager.PlayerLayer;
        if (layer == null) return;
        layer.ShowWardenIntel(intel, data.Duration > 0f ? data.Duration : DefaultIntelDuration);
    }
}
