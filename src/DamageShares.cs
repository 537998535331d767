namespace ForgeUI;

/// <summary>
/// How much each layer of a gauge has taken, so a share of a loss can be shown on each layer in proportion
/// to the layer that took the most.
/// </summary>
public sealed class DamageShares
{
    private readonly float[] _taken;

    public DamageShares(int layers)
    {
        // There is always at least one layer, so Layers is never 0.
        _taken = new float[Math.Max(1, layers)];
    }

    public int Layers => _taken.Length;

    /// <summary>Forgets everything taken so far.</summary>
    public void Reset() => Array.Clear(_taken, 0, _taken.Length);

    /// <summary>Adds a positive <paramref name="amount"/> to what <paramref name="layer"/> has taken.</summary>
    public void Add(int layer, float amount)
    {
        if (layer >= 0 && layer < _taken.Length && amount > 0f) _taken[layer] += amount;
    }

    /// <summary>The part of <paramref name="loss"/> shown on <paramref name="layer"/>, 0 when nothing was taken.</summary>
    public float Shown(int layer, float loss)
    {
        if (layer < 0 || layer >= _taken.Length) return 0f;
        var most = 0f;
        foreach (var taken in _taken) most = Math.Max(most, taken);
        // Shares are relative to the layer that took the most: taken 2 and 4 with a loss of 0.5
        // show 0.25 and 0.5.
        return most > 0f ? Ease.Clamp01(loss) * _taken[layer] / most : 0f;
    }
}
