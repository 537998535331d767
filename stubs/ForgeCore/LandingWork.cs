// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: work that
// waits until the game has landed in the lobby or a level, then runs one piece per frame (so
// landing does not carry it all in one frame), in the order it was added.
using UnityEngine;

namespace ForgeCore;

public static class LandingWork
{
    private static readonly List<(string Owner, string Key, Action Work)> Waiting = new();
    private static readonly Action Pump = RunNext;

    /// <summary>Queues work; the same owner and key queued again before it ran replaces the waiting one.</summary>
    public static void Add(string owner, string key, Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (Waiting)
        {
            var index = Waiting.FindIndex(item => item.Owner == owner && item.Key == key);
            if (index >= 0) Waiting[index] = (owner, key, work);
            else Waiting.Add((owner, key, work));
        }
        // Registered once (again after the engine's callbacks were cleared); it removes itself when
        // the queue is empty.
        EngineHost.RemoveUpdate(Pump);
        EngineHost.OnUpdate(Pump);
    }

    // Each frame while the game is in the lobby or a level, the oldest piece runs.
    private static void RunNext()
    {
        if (GameStateManager.CurrentStateName is not (eGameStateName.Lobby or eGameStateName.InLevel)) return;
        (string Owner, string Key, Action Work) next;
        lock (Waiting)
        {
            if (Waiting.Count == 0)
            {
                EngineHost.RemoveUpdate(Pump);
                return;
            }
            next = Waiting[0];
            Waiting.RemoveAt(0);
        }
        Core.Guard($"landing-work-failed-{next.Owner}-{next.Key}", $"The landing work {next.Key} of {next.Owner}", next.Work);
    }
}
