// Stand-in for the Il2Cpp interop: the fields of injected classes. src/ only imports the namespace;
// this type only makes it exist.
namespace Il2CppInterop.Runtime.InteropTypes.Fields;

internal static class NamespaceAnchor { }
