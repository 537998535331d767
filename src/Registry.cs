namespace ForgeUI;

/// <summary>An id-keyed set of entries kept in ordinal id order. Ordered is replaced on every
/// change, never mutated.</summary>
internal sealed class Registry<T> where T : class
{
    private readonly SortedDictionary<string, T> _entries = new(StringComparer.Ordinal);

    internal IReadOnlyList<T> Ordered { get; private set; } = Array.Empty<T>();

    internal string? Add(string id, T entry)
    {
        var problem = Validate(id);
        if (problem is not null) return problem;
        if (_entries.ContainsKey(id)) return $"the ID '{id}' is already registered";
        _entries.Add(id, entry);
        // Ordered is rebuilt as a new array, so a reader holding the old list never sees it change
        // mid-walk.
        Ordered = _entries.Values.ToArray();
        return null;
    }

    internal bool Remove(string id, T entry)
    {
        // Removal needs the same instance that was registered, so one caller cannot remove
        // another's entry under a shared id.
        if (!Contains(id, entry)) return false;
        _entries.Remove(id);
        Ordered = _entries.Values.ToArray();
        return true;
    }

    internal bool Contains(string id, T entry) =>
        _entries.TryGetValue(id, out var held) && ReferenceEquals(held, entry);

    // The position in id order, or -1.
    internal int IndexOf(string id)
    {
        // This walks the keys in order, so it costs time linear in the count.
        var i = 0;
        foreach (var key in _entries.Keys)
        {
            if (key == id) return i;
            i++;
        }
        return -1;
    }

    // What a caller could not use as an ID at all.
    internal static string? Validate(string id)
    {
        if (string.IsNullOrEmpty(id)) return "the ID is empty";
        if (id.Length > 128) return $"the ID '{id}' is longer than 128 characters";
        for (var i = 0; i < id.Length; i++)
        {
            var c = id[i];
            if (char.IsWhiteSpace(c) || char.IsControl(c))
                return $"the ID '{id}' contains a space or a control character";
        }
        return null;
    }
}
