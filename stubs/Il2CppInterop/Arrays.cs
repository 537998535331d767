// Stand-in for the Il2Cpp interop: Il2Cpp arrays, here a managed array behind an Il2Cpp object.
// A managed array converts to each kind implicitly, and back, as the interop allows.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
{
    private readonly T[] _items;

    private protected Il2CppArrayBase(T[] items) => _items = items;

    // A wrapper made from a pointer shares the items of the array behind it.
    private protected Il2CppArrayBase(IntPtr pointer) : base(pointer)
        => _items = (Resolved as Il2CppArrayBase<T>)?._items ?? [];

    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    [return: NotNullIfNotNull(nameof(array))]
    public static implicit operator T[]?(Il2CppArrayBase<T>? array) => array?._items;

    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase?
{
    public Il2CppReferenceArray(T[] items) : base(items) { }

    public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }

    [return: NotNullIfNotNull(nameof(items))]
    public static implicit operator Il2CppReferenceArray<T>?(T[]? items) => items == null ? null : new Il2CppReferenceArray<T>(items);
}

public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public Il2CppStructArray(T[] items) : base(items) { }

    public Il2CppStructArray(IntPtr pointer) : base(pointer) { }

    [return: NotNullIfNotNull(nameof(items))]
    public static implicit operator Il2CppStructArray<T>?(T[]? items) => items == null ? null : new Il2CppStructArray<T>(items);
}
