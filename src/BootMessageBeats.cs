using System;

namespace ForgeUI;

// Ignition 0-0.12, brackets grow 0.04-0.20 with the header under them 0.08-0.32. The bar
// steps through its keys and stalls 0.5-0.78. Checks start at 0.42..1.06s, each typed 0.1s,
// OK 0.12s later, and all start fading at 1.6s. The message types 1.32-1.5s, locks at 1.5s,
// and folds into the line 1.9-2.2s.
public sealed class BootMessageBeats
{
    public float IgniteEnd { get; init; } = 0.12f;
    public float BracketsStart { get; init; } = 0.04f;
    public float BracketsEnd { get; init; } = 0.20f;
    public float HeaderStart { get; init; } = 0.08f;
    public float HeaderEnd { get; init; } = 0.32f;

    /// <summary>The bar's steps: the keys' times and the fractions they reach. Equal length,
    /// increasing times.</summary>
    public float[] FillTimes { get; init; } = { 0.15f, 0.5f, 0.75f, 1.15f, 1.30f };
    public float[] FillValues { get; init; } = { 0f, 0.35f, 0.48f, 0.92f, 1f };
    public float StallStart { get; init; } = 0.50f;
    public float StallEnd { get; init; } = 0.78f;
    public float BarFlash { get; init; } = 0.08f;

    public float[] CheckStarts { get; init; } =
        { 0.42f, 0.58f, 0.74f, 0.90f, 1.06f };
    public float CheckType { get; init; } = 0.10f;
    public float CheckOk { get; init; } = 0.12f;
    public float CheckStamp { get; init; } = 0.08f;
    public float ChecksFade { get; init; } = 1.60f;
    public float ChecksGone { get; init; } = 1.80f;

    public float MessageStart { get; init; } = 1.32f;
    public float MessageLock { get; init; } = 1.50f;
    public float LockFlash { get; init; } = 0.07f;
    public float LockBurst { get; init; } = 0.25f;
    public float LockShake { get; init; } = 0.12f;
    public float FoldStart { get; init; } = 1.90f;
    public float Duration { get; init; } = 2.20f;

    /// <summary>
    /// Both ends come from FillTimes, so the bar starts at its first key and is full at its last.
    /// </summary>
    public float BarStart => FillTimes[0];
    public float BarFull => FillTimes[^1];
    /// <summary>
    /// The bar is hidden once the flash after filling has run out.
    /// </summary>
    public float BarGone => BarFull + BarFlash;

    /// <summary>The bar at a time: Hermite segments between the keys' values, flat outside
    /// them -- at 0 below the first key, at 1 once full (until it fades with the rest).</summary>
    public float BarFill(float s)
    {
        // The loop finds the first key at or after s and eases from the previous key with
        // smoothstep. Example: at s = 0.325 between 0.15 and 0.5, u is 0.5 and the fill is halfway
        // from 0 to 0.35, which is 0.175.
        if (s <= FillTimes[0]) return 0f;
        for (int i = 1; i < FillTimes.Length; i++)
            if (!(s > FillTimes[i]))
            {
                // The 0.0001 floor keeps two keys with equal times from dividing by zero.
                float u = (s - FillTimes[i - 1])
                    / Math.Max(0.0001f, FillTimes[i] - FillTimes[i - 1]);
                return FillValues[i - 1]
                    + (FillValues[i] - FillValues[i - 1]) * u * u * (3f - 2f * u);
            }
        // Past the last key the bar reports 1, not FillValues[^1].
        return 1f;
    }

    // Down tail: the word decodes from DownStart to DownDecoded and is gone at DownEnd.
    public float DownStart { get; init; } = 0.06f;
    public float DownDecoded { get; init; } = 0.28f;
    public float DownEnd { get; init; } = 0.80f;
}

public sealed class BootMessageLook
{
    public float LineY { get; init; }
    public HudColour? Status { get; init; }
    public HudColour Accent { get; init; } = new(0.8f, 0.94f, 1f, 1f);
    public HudColour Bright { get; init; } = new(0.957f, 0.965f, 0.957f, 1f);
    public HudColour White { get; init; } = new(1f, 1f, 1f, 1f);
    public HudColour SplitLeft { get; init; } = new(1f, 0.29f, 0.23f, 1f);
    public HudColour SplitRight { get; init; } = new(0.25f, 0.85f, 1f, 1f);
    public HudColour Stall { get; init; } = new(1f, 0.56f, 0.17f, 1f);
    public HudColour Backing { get; init; } = new(0.016f, 0.03f, 0.047f, 0.62f);
    public HudColour Down { get; init; } = new(1f, 0.25f, 0.2f, 1f);
    public float MessagePx { get; init; } = 50f;
    public float HeaderPx { get; init; } = 16f;
    public float CheckPx { get; init; } = 16f;
    public float CheckRow { get; init; } = 20f;
    public float BarWidth { get; init; } = 420f;
    public int Cells { get; init; } = 24;
    public float CellHeight { get; init; } = 6f;
    public float CellGap { get; init; } = 3f;
    public float HeaderY { get; init; } = 18f;
    public float CheckBase { get; init; } = 44f;
    public float DownPx { get; init; } = 64f;
    /// <summary>How far the message sits above the line.</summary>
    public float MessageLift { get; init; }
    /// <summary>A HUD region the raised extent must clear; the line moves up to
    /// <see cref="KeepoutGap"/> above it when they overlap.</summary>
    public HudBox? Keepout { get; init; }
    /// <summary>
    /// The gap left between the keepout's top and the bottom of the raised extent after the line is
    /// moved.
    /// </summary>
    public float KeepoutGap { get; init; } = 12f;

    /// <summary>The rise applied to the extent before it is tested against the keepout.</summary>
    public float OriginRise { get; init; } = 150f;
    public float Width { get; init; } = 500f;
    public float Height { get; init; } = 320f;
}

public sealed class BootMessageWords
{
    public string Header { get; init; } = "";
    public string Stall { get; init; } = "";
    public string[] Checks { get; init; } = Array.Empty<string>();
    public string Ok { get; init; } = "";
    public string Message { get; init; } = "";
    public string Down { get; init; } = "";
}
