// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: says a
// message once per key until Reset; the text is only formatted when it is said.
namespace ForgeCore;

public sealed class OnceReporter
{
    private readonly Action<string> _sink;
    private readonly HashSet<string> _said = new(StringComparer.Ordinal);

    public OnceReporter(Action<string> sink) => _sink = sink ?? throw new ArgumentNullException(nameof(sink));

    /// <summary>Says format(state) when the key has not been said since the last Reset; true when it said it.</summary>
    public bool Report<TState>(string key, TState state, Func<TState, string> format)
    {
        lock (_said)
        {
            if (!_said.Add(key)) return false;
        }
        _sink(format(state));
        return true;
    }

    /// <summary>Every key may be said again.</summary>
    public void Reset()
    {
        lock (_said) _said.Clear();
    }
}
