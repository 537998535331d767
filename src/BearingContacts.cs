using ForgeCore;

namespace ForgeUI;

/// <summary>
/// The standing list of contacts one compass round is drawn from, kept here rather than on the carrier so it
/// is where it can be asserted about: how many places there are, and what happens when there are not enough.
/// </summary>
internal sealed class BearingContacts
{
    private readonly float[] _azimuth;
    private readonly float[] _strength;
    private readonly EnemyAlert[] _state;

    /// <summary>How many the current round holds.</summary>
    public int Count { get; private set; }
    public int Capacity => _azimuth.Length;

    public BearingContacts(int capacity)
    {
        // The capacity is at least one, so the arrays are never empty.
        capacity = Math.Max(1, capacity);
        _azimuth = new float[capacity];
        _strength = new float[capacity];
        _state = new EnemyAlert[capacity];
    }

    /// <summary>Empties the round for the next one.</summary>
    public void Begin() => Count = 0;

    /// <summary>
    /// Takes a contact. False is the round being full or the direction not being a finite number, because a
    /// gauge that draws a NaN cannot be drawn at all.
    /// </summary>
    public bool Add(float azimuth, float strength, EnemyAlert state)
    {
        if (Count >= _azimuth.Length || !float.IsFinite(azimuth)) return false;
        // The azimuth is wrapped once on entry so that Behind compares angles in one range.
        _azimuth[Count] = Bearing.Wrap(azimuth);
        _strength[Count] = Ease.Clamp01(strength);
        _state[Count] = state;
        Count++;
        return true;
    }

    public float Azimuth(int i) => _azimuth[i];
    public float Strength(int i) => _strength[i];
    public EnemyAlert State(int i) => _state[i];

    /// <summary>How many contacts in this state are inside the behind arc.</summary>
    public int Behind(EnemyAlert state, float halfArc)
    {
        var n = 0;
        for (var i = 0; i < Count; i++)
            if (_state[i] == state && Bearing.Between(_azimuth[i], 180f) <= halfArc) n++;
        return n;
    }
}
