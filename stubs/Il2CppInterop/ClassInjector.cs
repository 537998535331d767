// Stand-in for the Il2Cpp interop: class injection. Managed classes need no registration here, so
// registering does nothing.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
    }
}
