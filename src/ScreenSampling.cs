using System;

namespace ForgeUI;

// What the game's camera reports for the screen, as a rectangle round the
// screen's centre.
internal readonly record struct ScreenSample(
    float CentreX,
    float CentreY,
    float HalfWidth,
    float HalfHeight)
{
    // A smallest real screen: finite values and more than a pixel either way
    public bool Usable => float.IsFinite(CentreX) && float.IsFinite(CentreY)
        && float.IsFinite(HalfWidth) && float.IsFinite(HalfHeight)
        && HalfWidth > 1f && HalfHeight > 1f;
}

// What decides whether the screen read since last time still holds. A key
// that is not the same as the one in hand restarts the count.
//
// The readings are sorted and the middle pair averaged, so a stray reading
// is discarded rather than becoming the answer.
internal sealed class ScreenSampler
{
    public const int Samples = 12;

    private readonly float[] _cx = new float[Samples];
    private readonly float[] _cy = new float[Samples];
    private readonly float[] _hw = new float[Samples];
    private readonly float[] _hh = new float[Samples];
    private readonly float[] _sort = new float[Samples];

    private int _count;
    private ScreenKey _key;
    private bool _keyed;

    public ScreenSample Settled { get; private set; }
    public bool Ready { get; private set; }
    public int Version { get; private set; }
    public bool Sampling => _count < Samples;

    // True when this reading settled a new value
    public bool Add(in ScreenKey key, ScreenSample? sample)
    {
        // A changed key throws away the readings already gathered, but Settled and Ready keep the
        // last value until the new count completes.
        if (!_keyed || !key.Same(_key))
        {
            _key = key;
            _keyed = true;
            _count = 0;
        }

        // Once twelve readings have settled, further readings are ignored until the key changes or
        // Reset is called. Null or unusable readings neither count nor restart.
        if (!Sampling || sample is not { Usable: true } screen) return false;

        _cx[_count] = screen.CentreX;
        _cy[_count] = screen.CentreY;
        _hw[_count] = screen.HalfWidth;
        _hh[_count] = screen.HalfHeight;
        if (++_count < Samples) return false;

        Settled = new ScreenSample(Median(_cx), Median(_cy), Median(_hw), Median(_hh));
        Ready = true;
        Version++;
        return true;
    }

    public void Reset()
    {
        _count = 0;
        _keyed = false;
        Ready = false;
    }

    private float Median(float[] values)
    {
        Array.Copy(values, _sort, Samples);
        Array.Sort(_sort);
        // Samples is even, so the median averages the sixth and seventh sorted values. With
        // readings 1 to 12 the result is (6 + 7) / 2 = 6.5.
        return (_sort[Samples / 2 - 1] + _sort[Samples / 2]) / 2f;
    }
}

internal readonly record struct ScreenKey(int Width, int Height, float FieldOfView, float Scale)
{
    // The same size, a field of view within 0.05 and a scale within a
    // thousandth of itself
    public bool Same(in ScreenKey other) =>
        Width == other.Width
        && Height == other.Height
        && Math.Abs(FieldOfView - other.FieldOfView) < 0.05f
        && Math.Abs(Scale - other.Scale) <= 0.001f * Math.Max(1f, Math.Abs(Scale));
}
