namespace ForgeUI;

/// <summary>How the deck comes up: blocks lighting in turn, each over its own black backdrop,
/// and once all are lit one seam going out; and how it goes down again.
///
/// This is only the order and the clocks. Every number is an absolute second on the one power-on
/// clock.</summary>
public sealed class PowerOnRhythm
{
    /// <summary>Absolute second each block starts lighting. The whole run ends at the latest start
    /// plus <see cref="ShiftSeconds"/> plus <see cref="SeamHold"/> plus <see cref="SeamFade"/>.</summary>
    public float[] Starts { get; init; } = Array.Empty<float>();

    /// <summary>Length of one block's own load.</summary>
    public float ShiftSeconds { get; init; } = 0.26f;

    /// <summary>How long the seam stays at full after the last block has finished loading.</summary>
    public float SeamHold { get; init; } = 0.06f;

    /// <summary>Then how long it takes to go out.</summary>
    public float SeamFade { get; init; } = 0.10f;

    /// <summary>The power-down: the delay between one block starting to go dark and the next.</summary>
    public float DownStep { get; init; } = 0.055f;

    /// <summary>Length of one block's own blackout.</summary>
    public float DownShiftSeconds { get; init; } = 0.14f;
    /// <summary>
    /// The final clear is timed on the power-down clock, separately from the per-block blackout
    /// steps.
    /// </summary>
    public float DownClearStart { get; init; } = 1.0f;
    public float DownClear { get; init; } = 0.20f;
}

/// <summary>Resolves <see cref="PowerOnRhythm"/>'s starts against one panel-to-block mapping,
/// so a mapping that names a block without a start cannot even be built.</summary>
public sealed class PowerOnTimeline
{
    private readonly int[] _groupOf;
    private readonly float[] _starts;
    private readonly PowerOnRhythm _rhythm;

    public PowerOnTimeline(int[] groupOf, PowerOnRhythm rhythm)
    {
        // Both arrays are copied, so later changes to the caller's arrays cannot break the range
        // check made here.
        _groupOf = (int[])(groupOf ?? throw new ArgumentNullException(nameof(groupOf))).Clone();
        _rhythm = rhythm ?? throw new ArgumentNullException(nameof(rhythm));
        _starts = (float[])rhythm.Starts.Clone();
        if (_starts.Length == 0) throw new ArgumentException("the rhythm names no block start", nameof(rhythm));
        // Every panel's block must index into the starts, so StartOf and DownShift can never read
        // out of range.
        foreach (var g in _groupOf)
            if (g < 0 || g >= _starts.Length) throw new ArgumentException($"panel block {g} has no start", nameof(groupOf));

        float last = float.MinValue;
        // Uses the latest start rather than the last element, so the starts need not be in order.
        foreach (var t in _starts) last = Math.Max(last, t);
        // For example, starts {0, 0.2, 0.5} with the defaults give LastLit 0.76 and Assembled
        // 0.92.
        LastLit = last + rhythm.ShiftSeconds;
        Assembled = LastLit + rhythm.SeamHold + rhythm.SeamFade;

        // The first block goes dark last, after (Groups - 1) steps. With 3 blocks: 2 * 0.055 +
        // 0.14 = 0.25 s.
        DownDark = (Groups - 1) * rhythm.DownStep + rhythm.DownShiftSeconds;
        // DownSeconds does not depend on DownDark. Starting the clear before the last block is
        // dark is allowed.
        DownSeconds = rhythm.DownClearStart + rhythm.DownClear;
    }

    public int Panels => _groupOf.Length;
    public int Groups => _starts.Length;
    public PowerOnRhythm Rhythm => _rhythm;
    public int GroupOf(int panel) => _groupOf[panel];

    /// <summary>The power-up clock at which block <paramref name="group"/> begins lighting.</summary>
    public float GroupStart(int group) => _starts[group];

    /// <summary>The power-up clock at which the block of <paramref name="panel"/> begins lighting.</summary>
    public float StartOf(int panel) => _starts[_groupOf[panel]];

    /// <summary>When the last block has finished its load; the seam hold starts here.</summary>
    public float LastLit { get; }

    /// <summary>When everything is lit and the seam is gone.</summary>
    public float Assembled { get; }

    /// <summary>True once the deck is assembled, which the driver reads
    /// to stop redrawing until state changes.</summary>
    public bool IsAssembled(float s) => s >= Assembled;

    /// <summary>Per-panel seed phase, derived from its block.</summary>
    public float Seed(int panel) => _groupOf[panel] * 1.7f + 0.3f;

    /// <summary>Whether the panel is still fully black: its block has not begun lighting yet.</summary>
    public bool Black(int panel, float s) => s < StartOf(panel);

    /// <summary>True once the panel's block has finished its load and is drawing clean.</summary>
    public bool Plain(int panel, float s) => s >= StartOf(panel) + _rhythm.ShiftSeconds;

    /// <summary>1 at the block's own start, falling to 0 as its load completes; 0 before and after.</summary>
    public float Shift(int panel, float s)
    {
        // The floor on the divisor keeps a zero ShiftSeconds from dividing by zero.
        var u = (s - StartOf(panel)) / Math.Max(0.0001f, _rhythm.ShiftSeconds);
        if (u < 0f || Plain(panel, s)) return 0f;
        // The power curve falls fast at first. Halfway through the load it is 0.5^1.6, about 0.33.
        return MathF.Pow(1f - u, 1.6f);
    }

    /// <summary>1 until the hold after the last load, falling to 0 over the fade; 0 once assembled.</summary>
    public float SeamAlpha(float s)
        => IsAssembled(s)
            ? 0f
            : 1f - Math.Clamp((s - LastLit - _rhythm.SeamHold) / Math.Max(0.0001f, _rhythm.SeamFade), 0f, 1f);

    /// <summary>When the last block reaches full darkness.</summary>
    public float DownDark { get; }

    /// <summary>When a blackout is over and the deck can be released.</summary>
    public float DownSeconds { get; }

    /// <summary>0 while block <paramref name="group"/> is still fully lit, rising linearly to 1 once it is dark.
    /// The last block goes first.</summary>
    public float DownGroup(int group, float d)
        => Math.Clamp((d - (Groups - 1 - group) * _rhythm.DownStep) / Math.Max(0.0001f, _rhythm.DownShiftSeconds), 0f, 1f);

    /// <summary>0 while the block over panel <paramref name="panel"/> is still fully lit, up to 1 once it is dark.</summary>
    public float DownShift(int panel, float d) => DownGroup(_groupOf[panel], d);

    /// <summary>0 until the panel's block is 60% of the way dark, then rising to 1 as it finishes.</summary>
    public float DownBlack(int panel, float d) => Math.Clamp((DownShift(panel, d) - 0.6f) / 0.4f, 0f, 1f);

    /// <summary>The whole deck's remaining brightness during the final clear.</summary>
    public float DownAlpha(float d) => 1f - Math.Clamp((d - _rhythm.DownClearStart) / Math.Max(0.0001f, _rhythm.DownClear), 0f, 1f);
}
