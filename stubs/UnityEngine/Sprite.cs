// Stand-in for the Unity engine: Sprite, a part of a texture with a pivot and a pixels-per-unit
// scale; its bounds are worked out from those.
namespace UnityEngine;

public enum SpriteMeshType
{
    FullRect = 0,
    Tight = 1,
}

public sealed class Sprite : Object
{
    private Texture2D? _texture;
    private Rect _rect;
    private Vector2 _pivot;
    private float _pixelsPerUnit = 100f;

    private Sprite()
    {
    }

    public Sprite(IntPtr pointer) : base(pointer)
    {
    }

    private Sprite Me => Self as Sprite ?? this;

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

    /// <summary>pivot is relative to the rect (0..1); the sprite keeps it in pixels. border is left,
    /// bottom, right, top in pixels (nine-slice).</summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType,
        Vector4 border)
    {
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            throw new ArgumentException($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
        return new Sprite
        {
            _texture = texture,
            _rect = rect,
            _pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            _pixelsPerUnit = pixelsPerUnit,
        };
    }

    public Texture2D? texture => Me._texture;

    public Rect rect => Me._rect;

    public Rect textureRect => Me._rect;

    /// <summary>In pixels from the rect's bottom left.</summary>
    public Vector2 pivot => Me._pivot;

    public float pixelsPerUnit => Me._pixelsPerUnit;

    /// <summary>In world units around the pivot.</summary>
    public Bounds bounds
    {
        get
        {
            var me = Me;
            var size = me._rect.size / me._pixelsPerUnit;
            var centre = (me._rect.size * 0.5f - me._pivot) / me._pixelsPerUnit;
            return new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(size.x, size.y, 0.2f));
        }
    }
}
