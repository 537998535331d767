// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: hooks on
// the game's methods. Each is a Harmony patch on the game method, put on when its first handler
// comes; Before handlers get the call before the game's method runs, After handlers get the call
// and the method's result (null for a void method) after it.
using System.Reflection;
using Enemies;
using HarmonyLib;
using Il2CppFunc = Il2CppSystem.Func<string>;

namespace ForgeCore;

public static class GameHooks
{
    /// <summary>A line added to the game's chat and event log: (log, text, type).</summary>
    public static readonly GameHook<(PUI_GameEventLog Log, string Text, eGameEventChatLogType Type), object?> GameLogAdded =
        new("game-log-added", () => AccessTools.Method(typeof(PUI_GameEventLog), nameof(PUI_GameEventLog.AddLogItem)),
            nameof(GameHookPatches.GameLogBefore), nameof(GameHookPatches.GameLogAfter));

    /// <summary>An enemy dies: the enemy.</summary>
    public static readonly GameHook<EnemyAgent, object?> EnemyDead =
        new("enemy-dead", () => AccessTools.Method(typeof(EnemyAgent), nameof(EnemyAgent.OnDead)),
            nameof(GameHookPatches.EnemyDeadBefore), nameof(GameHookPatches.EnemyDeadAfter));

    /// <summary>An enemy is despawned: the enemy.</summary>
    public static readonly GameHook<EnemyAgent, object?> EnemyDespawned =
        new("enemy-despawned", () => AccessTools.Method(typeof(EnemyAgent), nameof(EnemyAgent.OnDespawn)),
            nameof(GameHookPatches.EnemyDespawnedBefore), nameof(GameHookPatches.EnemyDespawnedAfter));

    /// <summary>An enemy's object is destroyed: the enemy.</summary>
    public static readonly GameHook<EnemyAgent, object?> EnemyDestroyed =
        new("enemy-destroyed", () => AccessTools.Method(typeof(EnemyAgent), nameof(EnemyAgent.OnDestroy)),
            nameof(GameHookPatches.EnemyDestroyedBefore), nameof(GameHookPatches.EnemyDestroyedAfter));

    /// <summary>A progression objective is set: (objectives, id, header, sub-objective).</summary>
    public static readonly GameHook<(PUI_GameObjectives Objectives, int Id, Il2CppFunc Header, Il2CppFunc SubObjective), object?> ProgressionObjectiveSet =
        new("progression-objective-set", () => AccessTools.Method(typeof(PUI_GameObjectives), nameof(PUI_GameObjectives.SetProgressionObjective)),
            nameof(GameHookPatches.ObjectiveSetBefore), nameof(GameHookPatches.ObjectiveSetAfter));

    /// <summary>A progression objective is removed: (objectives, id).</summary>
    public static readonly GameHook<(PUI_GameObjectives Objectives, int Id), object?> ProgressionObjectiveRemoved =
        new("progression-objective-removed", () => AccessTools.Method(typeof(PUI_GameObjectives), nameof(PUI_GameObjectives.RemoveProgressionObjective)),
            nameof(GameHookPatches.ObjectiveRemovedBefore), nameof(GameHookPatches.ObjectiveRemovedAfter));

    /// <summary>The objectives are cleaned up: the objectives.</summary>
    public static readonly GameHook<PUI_GameObjectives, object?> ObjectivesCleaned =
        new("objectives-cleaned", () => AccessTools.Method(typeof(PUI_GameObjectives), nameof(PUI_GameObjectives.CleanUp)),
            nameof(GameHookPatches.ObjectivesCleanedBefore), nameof(GameHookPatches.ObjectivesCleanedAfter));

    /// <summary>A sub-objective message is shown: the message.</summary>
    public static readonly GameHook<SubObjectiveMessage, object?> SubObjectiveShown =
        new("sub-objective-shown", () => AccessTools.Method(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.ShowSubObjectiveMessage), [typeof(SubObjectiveMessage)]),
            nameof(GameHookPatches.SubObjectiveBefore), nameof(GameHookPatches.SubObjectiveAfter));

    /// <summary>A priority sub-objective message is shown: the message.</summary>
    public static readonly GameHook<SubObjectiveMessage, object?> PrioritySubObjectiveShown =
        new("priority-sub-objective-shown", () => AccessTools.Method(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.ShowPrioritySubObjectiveMessage), [typeof(SubObjectiveMessage)]),
            nameof(GameHookPatches.PrioritySubObjectiveBefore), nameof(GameHookPatches.PrioritySubObjectiveAfter));
}

public sealed class GameHook<TCall, TResult>
{
    private readonly string _name;
    private readonly Func<MethodInfo> _target;
    private readonly string _before;
    private readonly string _after;
    private readonly object _gate = new();
    private Action<TCall>[] _beforeHandlers = [];
    private Action<TCall, TResult>[] _afterHandlers = [];
    private bool _patched;

    internal GameHook(string name, Func<MethodInfo> target, string before, string after)
    {
        _name = name;
        _target = target;
        _before = before;
        _after = after;
    }

    /// <summary>Runs <paramref name="handler"/> with the call before the game's method runs.</summary>
    public void Before(Action<TCall> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            Patch();
            _beforeHandlers = [.. _beforeHandlers, handler];
        }
    }

    /// <summary>Runs <paramref name="handler"/> with the call and the result after the game's method ran.</summary>
    public void After(Action<TCall, TResult> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            Patch();
            _afterHandlers = [.. _afterHandlers, handler];
        }
    }

    private void Patch()
    {
        if (_patched) return;
        var patches = typeof(GameHookPatches);
        Core.Harmony.Patch(_target(),
            prefix: new HarmonyMethod(AccessTools.Method(patches, _before)),
            postfix: new HarmonyMethod(AccessTools.Method(patches, _after)));
        _patched = true;
    }

    // Handler arrays are replaced, never changed, so a handler added while the hook runs waits for
    // the next call. A throwing handler is logged once and the game's method still runs.
    internal void RunBefore(TCall call)
    {
        foreach (var handler in _beforeHandlers)
            Core.Guard("hook-failed-" + _name, "A handler before " + _name, () => handler(call));
    }

    internal void RunAfter(TCall call, TResult result)
    {
        foreach (var handler in _afterHandlers)
            Core.Guard("hook-failed-" + _name, "A handler after " + _name, () => handler(call, result));
    }
}

// The Harmony prefixes and postfixes; arguments are taken by position (__0, __1 ...), so they do
// not depend on the game's parameter names.
internal static class GameHookPatches
{
    internal static void GameLogBefore(PUI_GameEventLog __instance, string __0, eGameEventChatLogType __1) =>
        GameHooks.GameLogAdded.RunBefore((__instance, __0, __1));
    internal static void GameLogAfter(PUI_GameEventLog __instance, string __0, eGameEventChatLogType __1) =>
        GameHooks.GameLogAdded.RunAfter((__instance, __0, __1), null);

    internal static void EnemyDeadBefore(EnemyAgent __instance) => GameHooks.EnemyDead.RunBefore(__instance);
    internal static void EnemyDeadAfter(EnemyAgent __instance) => GameHooks.EnemyDead.RunAfter(__instance, null);
    internal static void EnemyDespawnedBefore(EnemyAgent __instance) => GameHooks.EnemyDespawned.RunBefore(__instance);
    internal static void EnemyDespawnedAfter(EnemyAgent __instance) => GameHooks.EnemyDespawned.RunAfter(__instance, null);
    internal static void EnemyDestroyedBefore(EnemyAgent __instance) => GameHooks.EnemyDestroyed.RunBefore(__instance);
    internal static void EnemyDestroyedAfter(EnemyAgent __instance) => GameHooks.EnemyDestroyed.RunAfter(__instance, null);

    internal static void ObjectiveSetBefore(PUI_GameObjectives __instance, int __0, Il2CppFunc __1, Il2CppFunc __2) =>
        GameHooks.ProgressionObjectiveSet.RunBefore((__instance, __0, __1, __2));
    internal static void ObjectiveSetAfter(PUI_GameObjectives __instance, int __0, Il2CppFunc __1, Il2CppFunc __2) =>
        GameHooks.ProgressionObjectiveSet.RunAfter((__instance, __0, __1, __2), null);
    internal static void ObjectiveRemovedBefore(PUI_GameObjectives __instance, int __0) =>
        GameHooks.ProgressionObjectiveRemoved.RunBefore((__instance, __0));
    internal static void ObjectiveRemovedAfter(PUI_GameObjectives __instance, int __0) =>
        GameHooks.ProgressionObjectiveRemoved.RunAfter((__instance, __0), null);
    internal static void ObjectivesCleanedBefore(PUI_GameObjectives __instance) => GameHooks.ObjectivesCleaned.RunBefore(__instance);
    internal static void ObjectivesCleanedAfter(PUI_GameObjectives __instance) => GameHooks.ObjectivesCleaned.RunAfter(__instance, null);

    internal static void SubObjectiveBefore(SubObjectiveMessage __0) => GameHooks.SubObjectiveShown.RunBefore(__0);
    internal static void SubObjectiveAfter(SubObjectiveMessage __0) => GameHooks.SubObjectiveShown.RunAfter(__0, null);
    internal static void PrioritySubObjectiveBefore(SubObjectiveMessage __0) => GameHooks.PrioritySubObjectiveShown.RunBefore(__0);
    internal static void PrioritySubObjectiveAfter(SubObjectiveMessage __0) => GameHooks.PrioritySubObjectiveShown.RunAfter(__0, null);
}
