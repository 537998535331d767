// Stand-in for TextMesh Pro: TextMeshPro, the world-space text, drawn (not here) by the MeshRenderer
// beside it; its sorting settings live on that renderer, as in the package.
using UnityEngine;

namespace TMPro;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public sealed class TextMeshPro : TMP_Text
{
    public TextMeshPro()
    {
    }

    public Renderer renderer => GetComponent<MeshRenderer>()!;

    public int sortingOrder
    {
        get => renderer.sortingOrder;
        set => renderer.sortingOrder = value;
    }

    public int sortingLayerID
    {
        get => renderer.sortingLayerID;
        set => renderer.sortingLayerID = value;
    }
}
