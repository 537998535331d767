// Stand-in for the Il2Cpp interop: Il2CppType.Of<T>() gives the runtime type object of a wrapped class.
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
}
