// Stand-in for the Il2Cpp interop: class injection. Managed classes need no registration here, and
// Forge UI files only import the namespace; this type only makes it exist.
namespace Il2CppInterop.Runtime.Injection;

internal static class NamespaceAnchor { }
