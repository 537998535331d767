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
        SDFAA = 4165,
    }
}
