using UnityEngine;


namespace ForgeUI;


/// <summary>
/// What a pushed screen effect shows and for how long.
/// </summary>
public struct ScreenEffectSpec
{
    /// <summary>
    /// Defaults apply only through the parameterless constructor; a default(ScreenEffectSpec) has
    /// zero strength, clear colour and no hold.
    /// </summary>
    public float Strength = 1;
    public Color Colour = Color.white;

    /// <summary>Seconds held at full.</summary>
    public float Seconds = 0.3f;

    /// <summary>Seconds to ramp in from nothing.</summary>
    public float FadeIn = 0;

    /// <summary>Seconds to fade away.</summary>
    public float FadeOut = 0.25f;

    public int Priority;

    /// <summary>Pulse rate of the low health channel.</summary>
    public float Rate = 1.2f;

    public ScreenEffectSpec()
    {
    }
}
