// Stand-in for the Unity engine: the host's part. There is no engine loop here, so the host (the
// example host and the tests) advances frames, sets the screen size and the input through this class.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public static class EngineHost
{
    internal static readonly object Gate = new();
    // Live objects by pointer; pointers grow, so sorting by pointer gives creation order.
    private static readonly Dictionary<IntPtr, Object> Live = new();
    private static readonly List<Action> Updates = new();
    private static readonly List<Action> LateUpdates = new();

    internal static readonly HashSet<KeyCode> KeysHeld = new();
    private static readonly HashSet<KeyCode> KeysPending = new();
    private static readonly HashSet<KeyCode> KeysPressedSince = new();
    private static readonly HashSet<KeyCode> KeysReleasedSince = new();
    internal static readonly HashSet<KeyCode> KeysDown = new();
    internal static readonly HashSet<KeyCode> KeysUp = new();
    private static readonly Dictionary<string, float> Axes = new(StringComparer.Ordinal);

    // ---- frames ----

    /// <summary>Registers a callback run every frame, before the LateUpdate callbacks.</summary>
    public static void OnUpdate(Action callback)
    {
        lock (Gate) Updates.Add(callback);
    }

    /// <summary>Registers a callback run every frame, after the Update callbacks.</summary>
    public static void OnLateUpdate(Action callback)
    {
        lock (Gate) LateUpdates.Add(callback);
    }

    public static bool RemoveUpdate(Action callback)
    {
        lock (Gate) return Updates.Remove(callback);
    }

    /// <summary>Advances one frame: time, then this frame's key and button edges, then every Update
    /// callback, then every LateUpdate callback. Scroll and axis deltas set for this frame are cleared
    /// at its end.</summary>
    public static void Step(float deltaSeconds = 1f / 60f)
    {
        Time.Advance(deltaSeconds);
        ApplyInput();
        Action[] updates, lates;
        lock (Gate)
        {
            updates = Updates.ToArray();
            lates = LateUpdates.ToArray();
        }
        foreach (var update in updates) update();
        foreach (var late in lates) late();
        MouseScroll = Vector2.zero;
        lock (Gate) Axes.Clear();
    }

    // ---- screen and input ----

    public static void SetScreen(int width, int height)
    {
        Screen.SetSize(width, height);
    }

    /// <summary>Holds or lets go of a key (a mouse button's KeyCode too); the edge shows next frame.</summary>
    public static void SetKey(KeyCode key, bool held)
    {
        lock (Gate)
        {
            if (held && KeysPending.Add(key)) KeysPressedSince.Add(key);
            else if (!held && KeysPending.Remove(key)) KeysReleasedSince.Add(key);
        }
    }

    /// <summary>Holds or lets go of a mouse button (0 left, 1 right, 2 middle ...).</summary>
    public static void SetMouseButton(int button, bool held) => SetKey(KeyCode.Mouse0 + button, held);

    /// <summary>The pointer in screen pixels (origin bottom left).</summary>
    public static Vector3 MousePosition { get; set; }

    /// <summary>This frame's scroll; cleared at the end of the next Step.</summary>
    public static Vector2 MouseScroll { get; set; }

    /// <summary>Sets an axis value (e.g. "Mouse X"); it holds until the end of the next Step.</summary>
    public static void SetAxis(string name, float value)
    {
        lock (Gate) Axes[name] = value;
    }

    internal static float Axis(string name)
    {
        lock (Gate) return Axes.GetValueOrDefault(name);
    }

    private static void ApplyInput()
    {
        lock (Gate)
        {
            KeysDown.Clear();
            KeysUp.Clear();
            KeysDown.UnionWith(KeysPressedSince);
            KeysUp.UnionWith(KeysReleasedSince);
            KeysPressedSince.Clear();
            KeysReleasedSince.Clear();
            KeysHeld.Clear();
            KeysHeld.UnionWith(KeysPending);
        }
    }

    // ---- objects ----

    internal static void Track(Object value)
    {
        lock (Gate) Live[value.Pointer] = value;
    }

    /// <summary>Every live object, in creation order.</summary>
    public static Object[] LiveObjects()
    {
        lock (Gate) return Live.OrderBy(pair => (long)pair.Key).Select(pair => pair.Value).ToArray();
    }

    /// <summary>Every live GameObject without a parent (the scene's roots), in creation order.</summary>
    public static GameObject[] RootObjects() => LiveObjects().OfType<GameObject>().Where(go => go.transform.parent == null).ToArray();

    internal static void DestroyObject(Object? value)
    {
        if (!Object.Alive(value)) return;
        var target = value!.Resolved as Object ?? value;
        switch (target)
        {
            case GameObject go:
                DestroyGameObject(go);
                break;
            case Transform transform:
                // A Transform goes only with its GameObject, as in the engine.
                Debug.LogError("Destroying the transform component is not permitted. Destroy its GameObject instead.");
                break;
            case Component component:
                Farewell(component);
                component.gameObject?.RemoveComponent(component);
                Forget(component);
                break;
            default:
                Forget(target);
                break;
        }
    }

    private static void DestroyGameObject(GameObject go)
    {
        go.transform.DetachFromParent();
        DestroyTree(go);
    }

    private static void DestroyTree(GameObject go)
    {
        foreach (var child in go.transform.Children.ToArray()) DestroyTree(child.gameObject);
        foreach (var component in go.Components.ToArray()) Farewell(component);
        foreach (var component in go.Components.ToArray()) Forget(component);
        Forget(go);
    }

    // As the engine does, a behaviour that goes hears OnDestroy first, found by name at any visibility.
    private static void Farewell(Component component)
    {
        if (component is not MonoBehaviour) return;
        component.GetType().GetMethod("OnDestroy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
    }

    // The Transform a RectTransform replaced goes away without touching the hierarchy it handed over.
    internal static void DestroyReplaced(Object value) => Forget(value);

    private static void Forget(Object value)
    {
        lock (Gate) Live.Remove(value.Pointer);
        Il2CppObjectBase.MarkCollected(value.Pointer);
    }
}
