// Stands in for the BepInEx IL2CPP mod loader: its Utils namespace, which Forge UI files import
// without using any member of it; this type only makes the namespace exist.
namespace BepInEx.Unity.IL2CPP.Utils;

internal static class NamespaceAnchor { }
