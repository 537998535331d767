// Stand-in for the Unity engine: Light keeps its settings; nothing is lit.
namespace UnityEngine;

public enum LightType
{
    Spot = 0,
    Directional = 1,
    Point = 2,
}

public enum LightShadows
{
    None = 0,
}

public sealed class Light : Behaviour
{
    public Light()
    {
    }

    public LightType type { get; set; } = LightType.Point;
    public LightShadows shadows { get; set; }
    public int cullingMask { get; set; } = -1;
    public float intensity { get; set; } = 1f;
}
