namespace ForgeUI;

/// <summary>
/// Tracks which of a set of indexed pieces are lit, and how far along the index space
/// anything lit can reach, so a walk over the set can stop at <see cref="Lit"/> instead
/// of the full length of the set.
/// </summary>
internal sealed class PieceActivity
{
    /// <summary>
    /// Storage grows by doubling and is never shrunk; Clear only resets the counters.
    /// </summary>
    private bool[] _on = new bool[16];
    private int _count;

    /// <summary>
    /// One past the highest index that can be lit: anything at or above it is dark, so a
    /// walk to this bound is exhaustive. It only narrows through <see cref="Settled"/>.
    /// </summary>
    internal int Lit { get; private set; }

    /// <param name="on">Whether the new slot starts lit.</param>
    internal void Added(bool on)
    {
        // Doubling works because the starting length is 16, so _count is never 0 when the array is
        // full.
        if (_count == _on.Length) Array.Resize(ref _on, _count * 2);
        _on[_count++] = on;
        // Only a lit add moves Lit. A dark add past Lit stays outside the walk until Wake is
        // called.
        if (on) Lit = _count;
    }

    /// <summary>
    /// The index just lit. Returns true only when it was dark before.
    /// </summary>
    internal bool Wake(int index)
    {
        // Lit widens before the early return, so waking a slot that is already on still covers it.
        if (index >= Lit) Lit = index + 1;
        if (_on[index]) return false;
        _on[index] = true;
        return true;
    }

    /// <summary>
    /// The index just went dark. Returns true only when it was lit before.
    /// </summary>
    internal bool Sleep(int index)
    {
        // Sleep never narrows Lit. Only a walk that confirms the tail is dark may do that, through
        // Settled.
        if (!_on[index]) return false;
        _on[index] = false;
        return true;
    }

    /// <summary>
    /// Narrows <see cref="Lit"/> after a walk found nothing lit at or above <paramref name="used"/>.
    /// </summary>
    internal void Settled(int used)
    {
        // Only ever lowers Lit, so a stale bound that is larger than needed is harmless.
        if (Lit > used) Lit = used;
    }

    /// <summary>
    /// The whole set going dark at once. Storage is kept - the set refills.
    /// </summary>
    internal void Clear()
    {
        _count = 0;
        Lit = 0;
    }
}
