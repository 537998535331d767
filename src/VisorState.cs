using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The state of a visor overlay: the strength and tint of its picture, its cracks
/// and heat, and how much of its struts and brackets show.
/// </summary>
public struct VisorState
{
    /// <summary>0 is no picture at all, 1 the complete one.</summary>
    public float Strength;
    public Color Tint;
    public float Cracks;
    public ScreenCorner CrackCorner;
    public float Heat;
    public float Struts;
    public float Brackets;
    public float StrutSlide;

    /// <summary>
    /// Struts, brackets and slide start at 1, so a new state shows them in full while the picture
    /// itself starts absent.
    /// </summary>
    public VisorState()
    {
        Strength = 0f;
        Tint = default;
        Cracks = 0f;
        CrackCorner = ScreenCorner.TopLeft;
        Heat = 0f;
        Struts = 1f;
        Brackets = 1f;
        StrutSlide = 1f;
    }
}
