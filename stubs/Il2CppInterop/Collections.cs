// Stand-in for the Il2Cpp interop: Il2CppSystem.Collections.Generic, plain managed collections that
// are also Il2Cpp objects (each has its own pointer; a wrapper made from a pointer works on the
// collection behind it).
using System.Collections;

namespace Il2CppSystem.Collections.Generic;

public class List<T> : Object, IEnumerable<T>
{
    private readonly System.Collections.Generic.List<T> _items = new();

    public List() { }

    private System.Collections.Generic.List<T> Items => Resolved is List<T> list ? list._items : _items;

    public int Count => Items.Count;

    public T this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    public void Add(T item) => Items.Add(item);

    public bool Remove(T item) => Items.Remove(item);

    public void RemoveAt(int index) => Items.RemoveAt(index);

    public void Clear() => Items.Clear();

    public bool Contains(T item) => Items.Contains(item);

    public T[] ToArray() => Items.ToArray();

    public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => Items.GetEnumerator();

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
}

/// <summary>An Il2Cpp key/value pair: Key and Value as properties.</summary>
public readonly struct KeyValuePair<TKey, TValue>(TKey key, TValue value)
{
    public TKey Key { get; } = key;

    public TValue Value { get; } = value;
}

public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
{
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

    public Dictionary() { }

    private System.Collections.Generic.Dictionary<TKey, TValue> Items
        => Resolved is Dictionary<TKey, TValue> dictionary ? dictionary._items : _items;

    public TValue this[TKey key]
    {
        get => Items[key];
        set => Items[key] = value;
    }

    public bool ContainsKey(TKey key) => Items.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => Items.TryGetValue(key, out value!);

    public bool Remove(TKey key) => Items.Remove(key);

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        foreach (var pair in Items) yield return new KeyValuePair<TKey, TValue>(pair.Key, pair.Value);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
