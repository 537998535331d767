namespace ForgeUI;

/// <summary>The colour currency of the HUD, shared by the bitmap builders and the direct shape path.</summary>
public readonly record struct HudColour(float R, float G, float B, float A)
{
    /// <summary>The same colour with its alpha scaled by <paramref name="alpha"/>.</summary>
    public HudColour Faded(float alpha) => this with { A = A * alpha };

    /// <summary>Linear between two colours.</summary>
    public HudColour Mix(HudColour other, float t) => new(
        R + (other.R - R) * t,
        G + (other.G - G) * t,
        B + (other.B - B) * t,
        A + (other.A - A) * t);
}
