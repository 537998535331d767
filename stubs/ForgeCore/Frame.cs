// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: per-frame
// callbacks of plug-ins, run by the engine stand-in each frame it advances (EngineHost.Step).
using UnityEngine;

namespace ForgeCore;

public static class Frame
{
    /// <summary>This frame's unscaled time in seconds.</summary>
    public static float UnscaledTime => Time.unscaledTime;

    /// <summary>Runs <paramref name="update"/> every frame, in the engine's Update pass.</summary>
    public static void OnUpdate(string pluginId, Action update) =>
        EngineHost.OnUpdate(Guarded(pluginId, "update", update));

    /// <summary>Runs <paramref name="lateUpdate"/> every frame, after every Update.</summary>
    public static void OnLateUpdate(string pluginId, Action lateUpdate) =>
        EngineHost.OnLateUpdate(Guarded(pluginId, "late-update", lateUpdate));

    // A throwing callback is logged once and runs again next frame, as the engine keeps calling a
    // component whose Update threw.
    private static Action Guarded(string pluginId, string pass, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var code = $"frame-{pass}-failed-{pluginId}";
        var what = $"The {pass} of {pluginId}";
        return () => Core.Guard(code, what, callback);
    }
}
