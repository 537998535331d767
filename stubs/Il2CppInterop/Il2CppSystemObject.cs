// Stand-in for the Il2Cpp interop: Il2CppSystem.Object and Il2CppSystem.Type, the managed side of
// the game's base object and of its runtime type, here plain managed objects.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    public Object() { }

    public Object(IntPtr pointer) : base(pointer) { }

    /// <summary>The runtime type of the object behind the pointer (a wrapper reports its object's type).</summary>
    public Type GetIl2CppType() => Type.Of(Resolved.GetType());
}

/// <summary>The runtime type of an object: here a plain view of the managed type.</summary>
public sealed class Type : Object
{
    private static readonly Dictionary<System.Type, Type> Known = new();

    private Type(System.Type managed) => ManagedType = managed;

    /// <summary>Stand-in only: the managed type this runtime type stands for.</summary>
    public System.Type ManagedType { get; }

    public string Name => ManagedType.Name;

    public string FullName => ManagedType.FullName ?? ManagedType.Name;

    public override string ToString() => FullName;

    /// <summary>One Type object per managed type, so types compare by reference.</summary>
    public static Type Of(System.Type managed)
    {
        lock (Known)
        {
            if (!Known.TryGetValue(managed, out var type)) Known[managed] = type = new Type(managed);
            return type;
        }
    }
}
