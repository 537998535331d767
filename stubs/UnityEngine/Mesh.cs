// Stand-in for the Unity engine: Mesh keeps its vertex data and bounds; nothing is uploaded or drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// Unlike Unity, where assigning triangles recalculates the bounds and bounds has a public setter,
/// bounds here change only in RecalculateBounds.
/// </summary>
public sealed class Mesh : Object
{
    private Vector3[] _vertices = [];
    private int[] _triangles = [];
    private Vector2[] _uv = [];

    public Mesh()
    {
    }

    private Mesh Me => Self as Mesh ?? this;

    public Bounds bounds { get; private set; }

    public Il2CppStructArray<Vector3> vertices
    {
        get => Me._vertices.ToArray();
        set => Me._vertices = value?.ToArray() ?? [];
    }

    public Il2CppStructArray<int> triangles
    {
        get => Me._triangles.ToArray();
        set => Me._triangles = value?.ToArray() ?? [];
    }

    public Il2CppStructArray<Vector2> uv
    {
        get => Me._uv.ToArray();
        set => Me._uv = value?.ToArray() ?? [];
    }

    /// <summary>The box around the vertices.</summary>
    public void RecalculateBounds()
    {
        var points = Me._vertices;
        if (points.Length == 0)
        {
            bounds = default;
            return;
        }
        var min = points[0];
        var max = points[0];
        foreach (var point in points)
        {
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
        var box = new Bounds();
        box.SetMinMax(min, max);
        bounds = box;
    }
}
