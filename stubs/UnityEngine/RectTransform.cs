// Stand-in for the Unity engine: RectTransform keeps anchors, pivot, size delta and anchored position;
// its rect and its local position are worked out from those and from its parent's rect, as in the
// engine (the pivot sits at the anchor reference point plus the anchored position).
namespace UnityEngine;

public sealed class RectTransform : Transform
{
    private Vector2 _anchorMin = new(0.5f, 0.5f);
    private Vector2 _anchorMax = new(0.5f, 0.5f);
    private Vector2 _anchoredPosition;
    private Vector2 _sizeDelta = new(100f, 100f);
    private Vector2 _pivot = new(0.5f, 0.5f);

    public RectTransform()
    {
    }

    private RectTransform Me => Self as RectTransform ?? this;

    public Vector2 anchorMin
    {
        get => Me._anchorMin;
        set => Me._anchorMin = value;
    }

    public Vector2 anchorMax
    {
        get => Me._anchorMax;
        set => Me._anchorMax = value;
    }

    public Vector2 anchoredPosition
    {
        get => Me._anchoredPosition;
        set => Me._anchoredPosition = value;
    }

    public Vector2 sizeDelta
    {
        get => Me._sizeDelta;
        set => Me._sizeDelta = value;
    }

    public Vector2 pivot
    {
        get => Me._pivot;
        set => Me._pivot = value;
    }

    /// <summary>The parent's rect, or none (a zero rect) when the parent is not a RectTransform.</summary>
    private Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : default;

    /// <summary>The rect in this transform's own space: the pivot is at (0, 0).</summary>
    public Rect rect
    {
        get
        {
            var parentSize = ParentRect.size;
            var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>Where in the parent's space the anchored position is counted from.</summary>
    private Vector2 AnchorReference
    {
        get
        {
            var parentRect = ParentRect;
            var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return parentRect.min + Vector2.Scale(parentRect.size, anchor);
        }
    }

    private protected override Vector3 GetLocalPosition()
    {
        var reference = AnchorReference;
        return new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, _localPosition.z);
    }

    private protected override void SetLocalPosition(Vector3 value)
    {
        var reference = AnchorReference;
        _anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
        _localPosition = new Vector3(0f, 0f, value.z);
    }

    // The Transform it replaced had a plain local position: keep the rect's pivot there.
    private protected override void AfterTakeOver()
    {
        var position = _localPosition;
        SetLocalPosition(position);
    }

}
