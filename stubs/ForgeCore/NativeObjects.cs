// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: whether an
// object's native side is gone (null, destroyed or collected); also usable as x.Gone().
using System.Diagnostics.CodeAnalysis;
using Il2CppInterop.Runtime.InteropTypes;

namespace ForgeCore;

public static class NativeObjects
{
    public static bool Gone([NotNullWhen(false)] this Il2CppObjectBase? value) =>
        value is null || value.WasCollected || (value is UnityEngine.Object engineObject && engineObject == null);
}
