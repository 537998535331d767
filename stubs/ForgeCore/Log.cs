// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: a log per
// plug-in, whose ErrorOnce says each error (its code with its text) only the first time.
using BepInEx.Logging;

namespace ForgeCore;

public static class Log
{
    private static readonly Dictionary<string, ModLog> Logs = new(StringComparer.Ordinal);

    /// <summary>The plug-in's log; the same one every time for the same id, so "once" holds across callers.</summary>
    public static ModLog For(string pluginId)
    {
        lock (Logs)
        {
            if (!Logs.TryGetValue(pluginId, out var log)) Logs[pluginId] = log = new ModLog(pluginId);
            return log;
        }
    }
}

public sealed class ModLog
{
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    internal ModLog(string pluginId)
    {
        Source = new ManualLogSource(pluginId);
    }

    /// <summary>The loader's log source the lines go to.</summary>
    private ManualLogSource Source { get; }

    /// <summary>
    /// Logs the error the first time it comes; the same code with the same text later is dropped. A
    /// code with another text is said too: Forge UI reports each bad line of a file, each bad icon
    /// and each missing text under one code per kind of problem.
    /// </summary>
    public void ErrorOnce(string code, string detail)
    {
        lock (_reported)
        {
            if (!_reported.Add(code + "\n" + detail)) return;
        }
        Source.LogError($"[{code}] {detail}");
    }
}

/// <summary>ForgeCore's own log, for failures in the work it runs for plug-ins.</summary>
internal static class Core
{
    internal const string Id = "EvtaNix.ForgeCore";

    internal static ModLog Log => ForgeCore.Log.For(Id);

    /// <summary>The Harmony instance ForgeCore's own patches on the game go on with.</summary>
    internal static HarmonyLib.Harmony Harmony { get; } = new(Id);

    /// <summary>Runs a plug-in's handler; a throw is logged once per code and does not stop the caller.</summary>
    internal static void Guard(string code, string what, Action work)
    {
        try { work(); }
        catch (Exception error) { Log.ErrorOnce(code, what + " failed: " + error); }
    }
}
