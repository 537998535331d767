// Stand-in for the Unity engine: UnityEngine.TextCore font metrics and render modes, plain values.
namespace UnityEngine.TextCore
{
    /// <summary>A font face's metrics, in points of pointSize.</summary>
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float descentLine { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121,
        SMOOTH = 4117,
        RASTER_HINTED = 4122,
        RASTER = 4118,
        SDF = 4134,
        SDF8 = 8230,
        SDF16 = 16422,
        SDF32 = 32806,
        SDFAA_HINTED = 4169,
        SDFAA = 4165,
    }
}
