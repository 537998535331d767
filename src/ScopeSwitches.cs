namespace ForgeUI;

/// <summary>Which scope the most recent switch turned on: the latest scope still on is the
/// current holder.</summary>
internal sealed class ScopeSwitches<T> where T : class
{
    private readonly List<(T Scope, long Order)> _on = new();
    private long _clock;

    public T? Current { get; private set; }

    // True when the current holder changed, so the caller pushes its level exactly once.
    public bool Set(T scope, bool on)
    {
        var at = -1;
        for (var i = 0; i < _on.Count; i++)
            if (ReferenceEquals(_on[i].Scope, scope)) { at = i; break; }

        // A scope that is already on keeps its original order, so switching it on again does not
        // make it the holder.
        if (on && at < 0) _on.Add((scope, ++_clock));
        else if (!on && at >= 0) _on.RemoveAt(at);
        else return false;

        var before = Current;
        Current = null;
        var latest = long.MinValue;
        // The highest order still on wins; removing the holder hands back to the next latest one.
        foreach (var (held, order) in _on)
            if (order > latest) { latest = order; Current = held; }
        return !ReferenceEquals(before, Current);
    }

    public bool IsOn(T scope)
    {
        foreach (var (at, _) in _on)
            if (ReferenceEquals(at, scope)) return true;
        return false;
    }
}
