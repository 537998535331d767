// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: events
// raised from the game's own transitions (Harmony patches on the game's methods, put on when the
// first handler subscribes). Each handler runs on its own, so one that throws is logged once and
// the rest still run.
using HarmonyLib;
using Localization;

namespace ForgeCore;

public static class GameEvents
{
    private static readonly object Gate = new();
    private static Action? _levelEnded;
    private static Action? _checkpointReloaded;
    private static Action? _languageChanged;
    private static bool _patched;

    /// <summary>The game left a level (its state changed away from InLevel).</summary>
    public static event Action LevelEnded
    {
        add { lock (Gate) { Patch(); _levelEnded += value; } }
        remove { lock (Gate) _levelEnded -= value; }
    }

    /// <summary>The game reloaded a checkpoint.</summary>
    public static event Action CheckpointReloaded
    {
        add { lock (Gate) { Patch(); _checkpointReloaded += value; } }
        remove { lock (Gate) _checkpointReloaded -= value; }
    }

    /// <summary>The game's language changed to another one.</summary>
    public static event Action LanguageChanged
    {
        add { lock (Gate) { Patch(); _languageChanged += value; } }
        remove { lock (Gate) _languageChanged -= value; }
    }

    private static void Patch()
    {
        if (_patched) return;
        _patched = true;
        var patches = typeof(GameEventPatches);
        Core.Harmony.Patch(AccessTools.Method(typeof(GameStateManager), nameof(GameStateManager.ChangeState)),
            prefix: new HarmonyMethod(patches, nameof(GameEventPatches.StateBefore)),
            postfix: new HarmonyMethod(patches, nameof(GameEventPatches.StateAfter)));
        Core.Harmony.Patch(AccessTools.Method(typeof(CheckpointManager), nameof(CheckpointManager.ReloadCheckpoint)),
            postfix: new HarmonyMethod(patches, nameof(GameEventPatches.CheckpointAfter)));
        Core.Harmony.Patch(AccessTools.Method(typeof(TextLocalizationService), nameof(TextLocalizationService.SetCurrentLanguage)),
            prefix: new HarmonyMethod(patches, nameof(GameEventPatches.LanguageBefore)),
            postfix: new HarmonyMethod(patches, nameof(GameEventPatches.LanguageAfter)));
    }

    internal static void RaiseLevelEnded() => Raise(_levelEnded, "level-ended");
    internal static void RaiseCheckpointReloaded() => Raise(_checkpointReloaded, "checkpoint-reloaded");
    internal static void RaiseLanguageChanged() => Raise(_languageChanged, "language-changed");

    private static void Raise(Action? handlers, string name)
    {
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList())
            Core.Guard("event-failed-" + name, "A handler of " + name, handler);
    }
}

// The state and language before the game's method runs are kept in __state, so the postfix can
// tell a change from a repeat.
internal static class GameEventPatches
{
    internal static void StateBefore(out eGameStateName __state) => __state = GameStateManager.CurrentStateName;

    internal static void StateAfter(eGameStateName __state)
    {
        if (__state == eGameStateName.InLevel && GameStateManager.CurrentStateName != eGameStateName.InLevel)
            GameEvents.RaiseLevelEnded();
    }

    internal static void CheckpointAfter() => GameEvents.RaiseCheckpointReloaded();

    internal static void LanguageBefore(TextLocalizationService __instance, out Language __state) =>
        __state = __instance.CurrentLanguage;

    internal static void LanguageAfter(TextLocalizationService __instance, Language __state)
    {
        if (__state != __instance.CurrentLanguage) GameEvents.RaiseLanguageChanged();
    }
}
