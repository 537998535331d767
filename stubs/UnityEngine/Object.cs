// Stand-in for the Unity engine: UnityEngine.Object. Every object made is live (found by
// FindObjectsOfType) until Destroy/DestroyImmediate, after which it compares equal to null and its
// WasCollected is true. Nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideAndDontSave = 61,
}

/// <summary>Marks an engine field that Instantiate does not copy (links the copy makes itself).</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class NotCopiedAttribute : Attribute
{
}

public class Object : Il2CppSystem.Object
{
    private static int _nextInstanceId;

    [NotCopied] private readonly int _instanceId;
    private string _name = "";

    public Object()
    {
        _instanceId = Interlocked.Decrement(ref _nextInstanceId);
        EngineHost.Track(this);
    }

    /// <summary>A wrapper around the object behind a pointer.</summary>
    public Object(IntPtr pointer) : base(pointer)
    {
        _instanceId = (Resolved as Object)?._instanceId ?? 0;
    }

    // A wrapper reads the state of the object it wraps.
    private protected Object Self => Resolved as Object ?? this;

    public virtual string name
    {
        get => Self._name;
        set => Self._name = value ?? "";
    }

    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => _instanceId;

    public override string ToString() => $"{name} ({GetType().FullName})";

    public override bool Equals(object? other) => other is Object o ? this == o : other == null && !Alive(this);

    public override int GetHashCode() => Pointer.GetHashCode();

    /// <summary>Alive: not null, not destroyed (through any wrapper).</summary>
    internal static bool Alive(Object? value) => value is not null && !value.WasCollected;

    public static bool operator ==(Object? a, Object? b)
    {
        var aliveA = Alive(a);
        var aliveB = Alive(b);
        if (!aliveA || !aliveB) return aliveA == aliveB;
        return a!.Pointer == b!.Pointer;
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? exists) => Alive(exists);

    // ---- lifetime ----

    /// <summary>At once: the stand-in does not wait for the end of the frame.</summary>
    public static void Destroy(Object? obj) => EngineHost.DestroyObject(obj);

    public static void DestroyImmediate(Object? obj) => EngineHost.DestroyObject(obj);

    /// <summary>There are no scene loads here, so nothing follows from it.</summary>
    public static void DontDestroyOnLoad(Object? target)
    {
    }

    // ---- copies ----

    public static T Instantiate<T>(T original, Transform? parent) where T : Object => (T)ObjectCopier.Copy(original, parent, false);

    public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object
        => (T)ObjectCopier.Copy(original, parent, worldPositionStays);

    // ---- finding ----

    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        => EngineHost.LiveObjects().OfType<T>().Where(o => includeInactive || InScene(o)).ToArray();

    public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
        => new(EngineHost.LiveObjects().Where(o => type.ManagedType.IsInstanceOfType(o) && InScene(o)).ToArray());

    // Objects in the scene are found only while active; assets (textures, materials ...) always.
    internal static bool InScene(Object value) => value switch
    {
        GameObject go => go.activeInHierarchy,
        Component component => component.gameObject != null && component.gameObject.activeInHierarchy,
        _ => true,
    };
}

/// <summary>Objects kept as project files (materials, sprites, fonts ...); here plain objects.</summary>
public class ScriptableObject : Object
{
    public ScriptableObject()
    {
    }
}
