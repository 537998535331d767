// Stand-in for the Unity engine: UnityEngine.Rendering, plain values (nothing is drawn).
namespace UnityEngine.Rendering;

public enum ShadowCastingMode
{
    Off = 0,
    On = 1,
    ShadowsOnly = 3,
}
