// Replaces the maker's core plug-in (ForgeCore): the namespaces ForgeCore.Once and ForgeCore.Client,
// which Forge UI files import without using any member of them; these types only make them exist.
namespace ForgeCore.Once
{
    internal static class NamespaceAnchor { }
}

namespace ForgeCore.Client
{
    internal static class NamespaceAnchor { }
}
