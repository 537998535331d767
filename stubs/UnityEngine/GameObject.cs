// Stand-in for the Unity engine: GameObject keeps its name, layer, active flag and components (the
// first is always its Transform); children hang off the Transform. Nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// Any int is kept as the layer in this stub, while Unity accepts only layers 0 to 31 and reports
/// an error for any other value.
/// </summary>
public sealed class GameObject : Object
{
    [NotCopied] private readonly List<Component> _components = new();
    [NotCopied] private Transform _transform = null!;
    private bool _activeSelf = true;

    public GameObject()
        : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    private GameObject Me => Self as GameObject ?? this;

    internal List<Component> Components => Me._components;

    public Transform transform => Me._transform;

    public int layer { get; set; }

    public bool activeSelf => Me._activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            for (var t = transform; t != null; t = t.parent)
                if (!t.gameObject.Me._activeSelf) return false;
            return true;
        }
    }

    /// <summary>
    /// In this stub SetActive only sets the flag, whereas Unity also calls OnEnable or OnDisable on
    /// the components whose activity in the hierarchy changes, here and in the GameObjects below.
    /// </summary>
    public void SetActive(bool value) => Me._activeSelf = value;

    // ---- components ----

    internal void Attach(Component component)
    {
        var me = Me;
        component.SetGameObject(me);
        if (component is Transform transform)
        {
            me._transform = transform;
            me._components.Insert(0, transform);
        }
        else
        {
            me._components.Add(component);
        }
    }

    internal void RemoveComponent(Component component) => Me._components.Remove(component);

    /// <summary>A RectTransform takes the place of the Transform (same parent, children, place and
    /// sibling index), as in the engine.</summary>
    private RectTransform BecomeRect()
    {
        var me = Me;
        var old = me._transform;
        var rect = new RectTransform();
        me._components.Remove(old);
        Attach(rect);
        rect.TakeOver(old);
        EngineHost.DestroyReplaced(old);
        return rect;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    private Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform) && transform is not RectTransform) return BecomeRect();
            // A GameObject has one Transform; asking for another gives the one it has.
            return transform;
        }
        // What the component requires comes first, as in the engine.
        foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (!Components.Any(required.Required.IsInstanceOfType)) AddComponent(required.Required);
        var component = (Component)Activator.CreateInstance(type)!;
        Attach(component);
        return component;
    }

    public T? GetComponent<T>() where T : Il2CppObjectBase => Components.Select(ComponentQuery.As<T>).FirstOrDefault(c => c != null);

    public Il2CppArrayBase<T> GetComponents<T>() where T : Il2CppObjectBase
        => ComponentQuery.Array(Components.Select(ComponentQuery.As<T>).OfType<T>());

    public T? GetComponentInChildren<T>(bool includeInactive) where T : Il2CppObjectBase
        => ComponentQuery.InChildren<T>(this, includeInactive).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Il2CppObjectBase => GetComponentsInChildren<T>(false);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase
        => ComponentQuery.Array(ComponentQuery.InChildren<T>(this, includeInactive));

    public T? GetComponentInParent<T>() where T : Il2CppObjectBase => GetComponentInParent<T>(false);

    public T? GetComponentInParent<T>(bool includeInactive) where T : Il2CppObjectBase
        => ComponentQuery.InParents<T>(this, includeInactive).FirstOrDefault();
}

/// <summary>The component searches shared by GameObject and Component.</summary>
internal static class ComponentQuery
{
    /// <summary>The component as T: itself when it is a T, or a wrapper when T is an Il2Cpp interface
    /// the component's class names with [Il2CppImplements].</summary>
    public static T? As<T>(Component component) where T : Il2CppObjectBase
    {
        if (component is T same) return same;
        if (!IsInterfaceWrapper(typeof(T))) return null;
        for (var type = component.GetType(); type != null; type = type.BaseType)
            foreach (var attribute in type.GetCustomAttributes(typeof(Il2CppImplementsAttribute), false))
                if (((Il2CppImplementsAttribute)attribute).Interfaces.Any(i => i.IsAssignableFrom(typeof(T))))
                    return (T)Activator.CreateInstance(typeof(T), component.Pointer)!;
        return null;
    }

    private static bool IsInterfaceWrapper(Type type)
        => !typeof(Component).IsAssignableFrom(type) && type.GetConstructor([typeof(IntPtr)]) != null
                                                     && type.GetConstructor(Type.EmptyTypes) == null;

    /// <summary>Depth first, the GameObject itself first; inactive GameObjects (and what is under
    /// them) are skipped unless includeInactive.</summary>
    public static IEnumerable<T> InChildren<T>(GameObject root, bool includeInactive) where T : Il2CppObjectBase
    {
        if (!includeInactive && !root.activeInHierarchy) yield break;
        var stack = new Stack<Transform>();
        stack.Push(root.transform);
        while (stack.Count > 0)
        {
            var transform = stack.Pop();
            var go = transform.gameObject;
            if (!includeInactive && !go.activeSelf) continue;
            foreach (var component in go.Components.ToArray())
            {
                var found = As<T>(component);
                if (found != null) yield return found;
            }
            var children = transform.Children;
            for (var i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }

    public static IEnumerable<T> InParents<T>(GameObject start, bool includeInactive) where T : Il2CppObjectBase
    {
        for (var transform = start.transform; transform != null; transform = transform.parent)
        {
            var go = transform.gameObject;
            if (!includeInactive && !go.activeInHierarchy) continue;
            foreach (var component in go.Components.ToArray())
            {
                var found = As<T>(component);
                if (found != null) yield return found;
            }
        }
    }

    public static Il2CppArrayBase<T> Array<T>(IEnumerable<T> items) where T : Il2CppObjectBase
        => new Il2CppReferenceArray<T>(items.ToArray());
}
