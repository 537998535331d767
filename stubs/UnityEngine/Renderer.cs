// Stand-in for the Unity engine: renderers keep their settings (enabled, sorting, materials, sprite,
// colour, size ...) and work out their world bounds from their transform; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material?[] _materials = [];

    public Renderer()
    {
    }

    private Renderer Me => Self as Renderer ?? this;

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public int sortingLayerID { get; set; }
    public int sortingOrder { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    public Material? sharedMaterial
    {
        get => Me._materials.Length > 0 ? Me._materials[0] : null;
        set
        {
            var me = Me;
            if (me._materials.Length == 0) me._materials = new Material?[1];
            me._materials[0] = value;
        }
    }

    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => new(Me._materials.ToArray()!);
        set => Me._materials = value.ToArray();
    }

    /// <summary>The bounds in the renderer's own space.</summary>
    public Bounds localBounds => OwnBounds();

    /// <summary>What the renderer draws, in its own space (each kind of renderer knows its own).</summary>
    private protected virtual Bounds OwnBounds() => new(Vector3.zero, Vector3.zero);

    /// <summary>The world axis-aligned box around the local bounds.</summary>
    public Bounds bounds => Geometry3.WorldBounds(localBounds, transform.localToWorldMatrix);
}

public enum SpriteDrawMode
{
    Simple = 0,
    Sliced = 1,
}

public sealed class SpriteRenderer : Renderer
{
    private Sprite? _sprite;
    private Vector2 _size;

    public SpriteRenderer()
    {
    }

    private SpriteRenderer Me => Self as SpriteRenderer ?? this;

    public Color color { get; set; } = Color.white;
    public SpriteDrawMode drawMode { get; set; }

    /// <summary>Setting a sprite takes its size (in world units), as the engine does.</summary>
    public Sprite? sprite
    {
        get => Me._sprite;
        set
        {
            var me = Me;
            me._sprite = value;
            if (value != null) me._size = value.bounds.size;
        }
    }

    /// <summary>The drawn size for sliced and tiled sprites (world units).</summary>
    public Vector2 size
    {
        get => Me._size;
        set => Me._size = value;
    }

    private protected override Bounds OwnBounds()
    {
        if (sprite == null) return new Bounds(Vector3.zero, Vector3.zero);
        if (drawMode == SpriteDrawMode.Simple) return sprite.bounds;
        // Sliced and tiled sprites fill their size around the sprite's pivot.
        var pivot = sprite.pivot / sprite.pixelsPerUnit;
        var spriteSize = sprite.rect.size / sprite.pixelsPerUnit;
        var relative = new Vector2(spriteSize.x > 0f ? pivot.x / spriteSize.x : 0.5f, spriteSize.y > 0f ? pivot.y / spriteSize.y : 0.5f);
        var centre = new Vector2((0.5f - relative.x) * size.x, (0.5f - relative.y) * size.y);
        return new Bounds(centre, new Vector3(size.x, size.y, 0f));
    }
}

public sealed class MeshRenderer : Renderer
{
    public MeshRenderer()
    {
    }

    /// <summary>A text's renderer covers the text; any other covers its filter's mesh.</summary>
    private protected override Bounds OwnBounds()
    {
        var text = GetComponent<TMPro.TMP_Text>();
        if (text != null) return text.textBounds;
        var filter = GetComponent<MeshFilter>();
        return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}

public sealed class SkinnedMeshRenderer : Renderer
{
    public SkinnedMeshRenderer()
    {
    }

    public Mesh? sharedMesh { get; set; }

    private protected override Bounds OwnBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
}

public sealed class MeshFilter : Component
{
    private Mesh? _mesh;

    public MeshFilter()
    {
    }

    private MeshFilter Me => Self as MeshFilter ?? this;

    public Mesh? sharedMesh
    {
        get => Me._mesh;
        set => Me._mesh = value;
    }
}

internal static class Geometry3
{
    /// <summary>The axis-aligned box around the eight corners of a box under a matrix.</summary>
    public static Bounds WorldBounds(Bounds local, Matrix4x4 matrix)
    {
        var centre = matrix.MultiplyPoint3x4(local.center);
        var e = local.extents;
        // Each world extent is the sum of the absolute matrix row times the local extents.
        var extents = new Vector3(
            MathF.Abs(matrix.m00) * e.x + MathF.Abs(matrix.m01) * e.y + MathF.Abs(matrix.m02) * e.z,
            MathF.Abs(matrix.m10) * e.x + MathF.Abs(matrix.m11) * e.y + MathF.Abs(matrix.m12) * e.z,
            MathF.Abs(matrix.m20) * e.x + MathF.Abs(matrix.m21) * e.y + MathF.Abs(matrix.m22) * e.z);
        return new Bounds(centre, extents * 2f);
    }
}
