using System;
using System.Collections.Generic;

namespace ForgeUI;

// One owner of the whole game screen.
//
// Several pages want the game's dimmer and timeScale; this decides whose
// opinion counts. Every claimant sends its claim each frame; the caller writes
// the winner's. A claimant that stopped asking drops away when its own clock
// runs out, so closing one page cannot leave another's claim behind.
public sealed class ScreenArbiter
{
    private sealed class Claim
    {
        public object Key;
        public string Id = "";
        public int Priority;
        public float Since;
        public float Last;
        public Action Preempted;
    }

    // A claimant republishes every frame, so this only waits out one that
    // stopped asking -- the window in which a lower claim would fight it back
    public const float WaitWindow = 0.5f;

    private Claim _holder;
    private readonly List<Claim> _waiting = new();

    public string Holder => _holder?.Id;

    // Filled when a Request answers Waiting or Preempted: the id it waits
    // behind, or the one it displaced
    public string Other { get; private set; }

    /// <summary>
    /// Claimants call this every frame. The holder only refreshes its timestamp, so a changed
    /// priority or callback sent by the holder is ignored while it holds the screen.
    /// </summary>
    public ScreenGrant Request(object key, string id, int priority, float now, Action preempted)
    {
        Other = null;

        if (_holder != null && _holder.Key == key)
        {
            _holder.Last = now;
            return ScreenGrant.Granted;
        }

        // A waiter keeps its original Since, so the time it has spent waiting keeps counting
        // toward its turn. Priority and callback follow the latest call.
        var claim = Waiter(key) ?? new Claim { Key = key, Id = id, Since = now };
        claim.Priority = priority;
        claim.Last = now;
        claim.Preempted = preempted;

        if (_holder != null && now - _holder.Last > WaitWindow) _holder = null;
        if (_holder != null)
        {
            // Strictly higher priority takes over. The displaced holder is dropped entirely, not
            // moved to waiting, and is told only after the new holder is installed.
            if (priority > _holder.Priority)
            {
                var displaced = _holder;
                Other = displaced.Id;
                Take(claim);
                displaced.Preempted?.Invoke();
                return ScreenGrant.Preempted;
            }
            Wait(claim);
            Other = _holder.Id;
            return ScreenGrant.Waiting;
        }

        // Free, but someone who wants it more, or as much and for longer, and
        // asked recently keeps their turn
        foreach (var other in _waiting)
        {
            if (ReferenceEquals(other, claim)) continue;
            // Waiters that have not asked for more than WaitWindow are skipped, but they stay in
            // the list until Release.
            if (now - other.Last > WaitWindow) continue;
            if (other.Priority > priority || (other.Priority == priority && other.Since < claim.Since))
            {
                Wait(claim);
                Other = other.Id;
                return ScreenGrant.Waiting;
            }
        }

        Take(claim);
        return ScreenGrant.Granted;
    }

    /// <summary>
    /// Releasing a key that holds nothing does nothing. A released holder is not replaced here; the
    /// next claimant's Request takes the free screen.
    /// </summary>
    public void Release(object key)
    {
        if (_holder != null && _holder.Key == key) _holder = null;
        for (int i = _waiting.Count - 1; i >= 0; i--)
            if (_waiting[i].Key == key) _waiting.RemoveAt(i);
    }

    private Claim Waiter(object key)
    {
        foreach (var claim in _waiting)
            if (claim.Key == key) return claim;
        return null;
    }

    private void Wait(Claim claim)
    {
        if (!_waiting.Contains(claim)) _waiting.Add(claim);
    }

    private void Take(Claim claim)
    {
        _waiting.Remove(claim);
        _holder = claim;
    }
}
