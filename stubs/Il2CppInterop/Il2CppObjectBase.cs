// Stand-in for the Il2Cpp interop: every wrapped object gets a unique pointer, kept in a registry so
// that wrappers built from a pointer find the object behind it, as the real interop does natively.
using System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    // Pointers are handed out from a counter and never reused, so a pointer-keyed dictionary
    // can never mistake a new object for a destroyed one.
    private static long _nextPointer = 0x10000;
    private static readonly object Gate = new();
    // Weak entries: an object the program no longer holds may go away, as a collected
    // native object would. Wrappers hold their object strongly (see _target).
    private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Registry = new();
    private static readonly HashSet<IntPtr> Collected = new();
    private static int _sweepCountdown = 4096;

    // A wrapper keeps the object it wraps alive, as a GC handle does in the real interop.
    private readonly Il2CppObjectBase? _target;

    public IntPtr Pointer { get; }

    /// <summary>True once the object behind the pointer was destroyed (seen by every wrapper).</summary>
    public bool WasCollected
    {
        get
        {
            lock (Gate) return Collected.Contains(Pointer);
        }
    }

    /// <summary>A new object: a new unique pointer, registered.</summary>
    protected Il2CppObjectBase()
    {
        Pointer = new IntPtr(Interlocked.Add(ref _nextPointer, 16));
        Register(this);
    }

    /// <summary>A wrapper sharing the pointer of an existing object (e.g. an interface wrapper).
    /// An unknown pointer becomes registered under this wrapper.</summary>
    public Il2CppObjectBase(IntPtr pointer)
    {
        Pointer = pointer;
        if (pointer == IntPtr.Zero) return;
        var existing = FromPointer(pointer);
        if (existing != null) _target = existing;
        else Register(this);
    }

    private static void Register(Il2CppObjectBase value)
    {
        lock (Gate)
        {
            if (--_sweepCountdown <= 0) Sweep();
            Registry[value.Pointer] = new WeakReference<Il2CppObjectBase>(value);
        }
    }

    // Drops the entries of objects the program let go, so the registry does not grow forever.
    private static void Sweep()
    {
        var dead = new List<IntPtr>();
        foreach (var pair in Registry)
            if (!pair.Value.TryGetTarget(out _)) dead.Add(pair.Key);
        foreach (var key in dead) Registry.Remove(key);
        _sweepCountdown = Math.Max(4096, Registry.Count);
    }

    /// <summary>The object first registered under this pointer, or null.</summary>
    public static Il2CppObjectBase? FromPointer(IntPtr pointer)
    {
        lock (Gate)
            return Registry.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var value) ? value : null;
    }

    /// <summary>Stand-in only: marks the object behind a pointer as destroyed (the engine calls this
    /// from Destroy/DestroyImmediate).</summary>
    public static void MarkCollected(IntPtr pointer)
    {
        lock (Gate) Collected.Add(pointer);
    }

    /// <summary>The registered object behind this one's pointer (this one when it is not a wrapper).</summary>
    public Il2CppObjectBase Resolved => _target ?? FromPointer(Pointer) ?? this;

    public T Cast<T>() where T : Il2CppObjectBase
        => TryCast<T>() ?? throw new InvalidCastException(
            $"Can't cast object of type {Resolved.GetType().FullName} to type {typeof(T).FullName}");

    public T? TryCast<T>() where T : Il2CppObjectBase
    {
        var target = Resolved;
        if (target is T same) return same;
        if (this is T self) return self;
        // An interface wrapper: a type built only from a pointer (no public parameterless constructor).
        if (!IsWrapperType(typeof(T)) || !Implements(target.GetType(), typeof(T))) return null;
        return (T)Activator.CreateInstance(typeof(T), target.Pointer)!;
    }

    private static bool IsWrapperType(Type type)
        => type.GetConstructor(BindingFlags.Public | BindingFlags.Instance, [typeof(IntPtr)]) != null
           && type.GetConstructor(BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes) == null;

    // A class declaring [Il2CppImplements] lists its interfaces; a class declaring none is taken
    // as implementing every wrapper it is asked for.
    private static bool Implements(Type type, Type wrapper)
    {
        var any = false;
        for (var t = type; t != null; t = t.BaseType)
            foreach (var attribute in t.GetCustomAttributes<Il2CppImplementsAttribute>(false))
            {
                any = true;
                if (attribute.Interfaces.Any(i => i.IsAssignableFrom(wrapper))) return true;
            }
        return !any;
    }
}

/// <summary>Stand-in only: names the Il2Cpp interfaces (wrapper types) a stand-in class implements,
/// so TryCast to a wrapper it does not implement gives null.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class Il2CppImplementsAttribute(params Type[] interfaces) : Attribute
{
    public Type[] Interfaces { get; } = interfaces;
}
