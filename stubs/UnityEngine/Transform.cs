// Stand-in for the Unity engine: Transform keeps its local position, rotation and scale and its place
// in the hierarchy (parent, ordered children); world values and the two matrices are computed from
// the chain of parents each time they are read.
namespace UnityEngine;

public class Transform : Component
{
    [NotCopied] private Transform? _parent;
    [NotCopied] private readonly List<Transform> _children = new();
    private protected Vector3 _localPosition;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    public Transform()
    {
    }

    private Transform Me => Self as Transform ?? this;

    internal List<Transform> Children => Me._children;

    // ---- hierarchy ----

    public Transform? parent
    {
        get => Me._parent;
        set => SetParent(value, true);
    }

    public Transform root
    {
        get
        {
            var t = Me;
            while (t._parent != null) t = t._parent;
            return t;
        }
    }

    public int childCount => Children.Count;

    public Transform GetChild(int index)
    {
        if (index < 0 || index >= Children.Count) throw new UnityException("Transform child out of bounds");
        return Children[index];
    }

    /// <summary>Moves the transform under parent (last child). With worldPositionStays its world
    /// position, rotation and scale are kept; otherwise its local values are.</summary>
    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        var me = Me;
        var newParent = parent == null ? null : parent.Me;
        if (ReferenceEquals(newParent, me._parent)) return;
        for (var t = newParent; t != null; t = t._parent)
            if (ReferenceEquals(t, me))
            {
                Debug.LogError("Cannot parent a transform to itself or to one of its children.");
                return;
            }
        Vector3 position = default, scale = default;
        Quaternion rotation = default;
        if (worldPositionStays)
        {
            position = me.position;
            rotation = me.rotation;
            scale = me.lossyScale;
        }
        me.DetachFromParent();
        me._parent = newParent;
        newParent?._children.Add(me);
        if (worldPositionStays)
        {
            me.rotation = rotation;
            me.position = position;
            var parentScale = newParent?.lossyScale ?? Vector3.one;
            me._localScale = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
        }
    }

    private static float Divide(float value, float by) => MathF.Abs(by) < 1e-12f ? value : value / by;

    internal void DetachFromParent()
    {
        var me = Me;
        me._parent?._children.Remove(me);
        me._parent = null;
    }

    /// <summary>Used when a RectTransform replaces this one: takes the old one's place and values.</summary>
    internal void TakeOver(Transform old)
    {
        _localPosition = old._localPosition;
        _localRotation = old._localRotation;
        _localScale = old._localScale;
        _parent = old._parent;
        if (_parent != null)
        {
            var index = _parent._children.IndexOf(old);
            if (index >= 0) _parent._children[index] = this;
            else _parent._children.Add(this);
        }
        foreach (var child in old._children)
        {
            child._parent = this;
            _children.Add(child);
        }
        old._children.Clear();
        old._parent = null;
        AfterTakeOver();
    }

    private protected virtual void AfterTakeOver()
    {
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = Me; t != null; t = t._parent)
            if (t == parent) return true;
        return false;
    }

    /// <summary>A descendant by name path ("a/b/c"), each step among the direct children, the first
    /// match in child order. Inactive children are found too.</summary>
    public Transform? Find(string n)
    {
        if (n == null) return null;
        Transform? current = Me;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            current = part == ".." ? current!._parent : current!.Children.FirstOrDefault(c => c.name == part);
            if (current == null) return null;
        }
        return current;
    }

    // ---- local values ----

    public Vector3 localPosition
    {
        get => Me.GetLocalPosition();
        set => Me.SetLocalPosition(value);
    }

    // A RectTransform works its local position out from its anchors.
    private protected virtual Vector3 GetLocalPosition() => _localPosition;

    private protected virtual void SetLocalPosition(Vector3 value) => _localPosition = value;

    public Quaternion localRotation
    {
        get => Me._localRotation;
        set => Me._localRotation = Quaternion.Normalize(value);
    }

    public Vector3 localScale
    {
        get => Me._localScale;
        set => Me._localScale = value;
    }

    // ---- world values ----

    /// <summary>This transform's own matrix relative to its parent.</summary>
    internal Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPosition, localRotation, localScale);

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var matrix = LocalMatrix;
            for (var t = parent; t != null; t = t.parent) matrix = t.LocalMatrix * matrix;
            return matrix;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get
        {
            var result = localRotation;
            for (var t = parent; t != null; t = t.parent) result = t.localRotation * result;
            return result;
        }
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    /// <summary>The world scale: the world matrix with the world rotation taken out, read on its
    /// diagonal (exact without skew).</summary>
    public Vector3 lossyScale
    {
        get
        {
            if (parent == null) return localScale;
            var scaleMatrix = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
            return new Vector3(scaleMatrix.m00, scaleMatrix.m11, scaleMatrix.m22);
        }
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.rotation = rotation;
        this.position = position;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    public Vector3 up => rotation * Vector3.up;

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

    /// <summary>Rotation and scale, no translation.</summary>
    public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

    public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

}

public class UnityException : Exception
{

    public UnityException(string message) : base(message)
    {
    }
}
