using System;
using System.Collections.Generic;

namespace ForgeUI;

// One place decides what the banner is showing.
//
// Several modules share one banner. This is the decision, alone, so a later
// owner is a rule change here and nowhere else.
//
// It decides. The caller carries the decision out: Unity lives in the module
// and the tests call this directly.
//
// Shown      rendered now, on the floor
// Queued     waits for the floor the notice holds, ranked and oldest-first
// Preempted  took the floor; read Displaced and say so
// Dropped    the waiting list was full of things at least as urgent
public sealed class BannerQueue
{
    public const int Capacity = 4;

    // An older notice drops off instead of flashing a minute late
    public const float MaxWait = 6f;

    // The owner fades over this after its seconds run out; the floor does
    // not move until after it, or the words swap mid-fade
    public const float FadeSeconds = 0.5f;

    public sealed class Request
    {
        internal Request(object owner, string ownerId, int priority, string text,
            NoticeTone tone, float seconds, string sub, float asked, long order)
        {
            Owner = owner;
            OwnerId = ownerId;
            Priority = priority;
            Text = text;
            Tone = tone;
            Seconds = seconds;
            Sub = sub;
            Asked = asked;
            Order = order;
        }

        public object Owner { get; }
        public string OwnerId { get; }
        public int Priority { get; }
        public string Text { get; }
        public NoticeTone Tone { get; }
        public float Seconds { get; }
        public string Sub { get; }
        public float Asked { get; }
        public long Order { get; }
    }

    // Null when free
    public Request Current { get; private set; }
    public float Started { get; private set; }

    // Bumps whenever what is shown changes, so the owner knows when to
    // restyle and when to wait out a fade
    public int Version { get; private set; }

    // Waiting notices
    public int Waiting => _waiting.Count;

    // Filled during a Show that took the floor, bumped a waiting notice or
    // was dropped itself
    public Request Displaced { get; private set; }

    readonly List<Request> _waiting = new();
    long _order;

    public BannerOutcome Show(object owner, string ownerId, int priority,
        string text, NoticeTone tone, float seconds, string sub, float now)
    {
        Displaced = null;
        // Durations under 0.3 seconds are raised to it, so even a zero-second notice is shown
        // before its fade. Null text and sub become empty strings. Order is pre-incremented, so
        // the first request gets 1 and later requests always rank as younger.
        var request = new Request(owner, ownerId, priority, text ?? "", tone,
            System.Math.Max(0.3f, seconds), sub ?? "", now, ++_order);

        // One notice per owner: the newest version is the one that matters
        for (int i = _waiting.Count - 1; i >= 0; i--)
            if (_waiting[i].Owner == owner) _waiting.RemoveAt(i);

        // A free floor, or a new notice from the owner already on it, is shown at once; the owner
        // replaces its own text whatever the priority.
        if (Current == null || Current.Owner == owner)
        {
            Start(request, now);
            return BannerOutcome.Shown;
        }

        // Only strictly greater priority takes the floor. An equal one waits, so a notice already
        // showing is never cut off by one just as urgent.
        if (priority > Current.Priority)
        {
            // The displaced notice is not put back in the waiting list; the caller decides what to
            // do with it.
            Displaced = Current;
            Start(request, now);
            return BannerOutcome.Preempted;
        }

        // When the list is full, the newcomer competes only against the weakest waiter. The
        // newcomer is the youngest, so it loses every tie and must have strictly higher priority
        // to get in.
        if (_waiting.Count >= Capacity)
        {
            int weakest = Weakest();
            if (Outranks(_waiting[weakest], request))
            {
                Displaced = request;
                return BannerOutcome.Dropped;
            }
            Displaced = _waiting[weakest];
            _waiting.RemoveAt(weakest);
        }

        _waiting.Add(request);
        return BannerOutcome.Queued;
    }

    // Take an owner's place, waiting included. If it held the floor, the best
    // of the waiting takes it
    public void Hide(object owner, float now)
    {
        for (int i = _waiting.Count - 1; i >= 0; i--)
            if (_waiting[i].Owner == owner) _waiting.RemoveAt(i);

        if (Current != null && Current.Owner == owner) Next(now);
    }

    // Expire what is too old to show and put up the next one when the floor is
    // empty. Expired notices are handed to `expired` when given; a caller that
    // tells anyone something was dropped needs the victims, not just a null
    public void Tick(float now, List<Request> expired = null)
    {
        for (int i = _waiting.Count - 1; i >= 0; i--)
        {
            // Age is counted from when the notice was asked for, not from when it started waiting.
            // A notice exactly MaxWait seconds old still stays.
            if (now - _waiting[i].Asked <= MaxWait) continue;
            expired?.Add(_waiting[i]);
            _waiting.RemoveAt(i);
        }
        // The floor is held for Seconds plus the fade. A 2 second notice leaves the floor at 2.5
        // seconds.
        if (Current != null && now - Started >= Current.Seconds + FadeSeconds)
            Next(now);
    }

    void Next(float now)
    {
        Current = null;
        // Version moves even when nothing follows, so an owner can tell the floor has emptied.
        Version++; // the owner fades on its own; this is just the floor moving on
        if (_waiting.Count == 0) return;

        int best = 0;
        for (int i = 1; i < _waiting.Count; i++)
            if (Outranks(_waiting[i], _waiting[best])) best = i;

        var next = _waiting[best];
        _waiting.RemoveAt(best);
        Start(next, now);
    }

    void Start(Request request, float now)
    {
        Current = request;
        Started = now;
        Version++;
    }

    /// <summary>
    /// Returns the index of the waiter that everyone else outranks: the lowest priority, and the
    /// newest among equals.
    /// </summary>
    int Weakest()
    {
        int worst = 0;
        for (int i = 1; i < _waiting.Count; i++)
            if (Outranks(_waiting[worst], _waiting[i])) worst = i;
        return worst;
    }

    // Greater priority first; older breaks the tie, so equal notices come out
    // in the order they were asked for
    static bool Outranks(Request a, Request b)
        => a.Priority != b.Priority ? a.Priority > b.Priority : a.Order < b.Order;
}
