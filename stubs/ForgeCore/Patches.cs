// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: Harmony
// patches put on when first needed, either a group of patch classes at a time or one patch.
using System.Reflection;
using HarmonyLib;

namespace ForgeCore;

public static class Patches
{
    private static readonly Dictionary<string, LazyPatch> Singles = new(StringComparer.Ordinal);

    /// <summary>
    /// The patch classes of <paramref name="assembly"/> sorted into groups by <paramref name="groupOf"/>
    /// (null: in no group); each group is patched on its first Ensure. A class that fails to patch
    /// goes to <paramref name="onError"/> and the rest of its group still patch.
    /// </summary>
    public static LazyGroups<TGroup> Groups<TGroup>(string harmonyId, Assembly assembly, Func<Type, TGroup?> groupOf,
        Action<TGroup, Type, Exception> onError) where TGroup : struct
        => new(new Harmony(harmonyId), assembly, groupOf, onError);

    /// <summary>One patch by id, applied by <paramref name="apply"/> on its first Ensure (the same handle for the same id).</summary>
    public static LazyPatch Lazy(string id, Action<Harmony> apply)
    {
        lock (Singles)
        {
            if (!Singles.TryGetValue(id, out var patch)) Singles[id] = patch = new LazyPatch(id, apply);
            return patch;
        }
    }
}

public sealed class LazyGroups<TGroup> where TGroup : struct
{
    private readonly Harmony _harmony;
    private readonly Action<TGroup, Type, Exception> _onError;
    private readonly Dictionary<TGroup, List<Type>> _classes = new();
    private readonly HashSet<TGroup> _applied = new();

    internal LazyGroups(Harmony harmony, Assembly assembly, Func<Type, TGroup?> groupOf, Action<TGroup, Type, Exception> onError)
    {
        _harmony = harmony;
        _onError = onError;
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if (groupOf(type) is not { } group) continue;
            if (!_classes.TryGetValue(group, out var list)) _classes[group] = list = new List<Type>();
            list.Add(type);
        }
    }

    /// <summary>Whether the group's patches were put on.</summary>
    public bool Has(TGroup group)
    {
        lock (_applied) return _applied.Contains(group);
    }

    /// <summary>Puts the group's patches on; true only on the call that did it.</summary>
    public bool Ensure(TGroup group)
    {
        lock (_applied)
        {
            if (!_applied.Add(group)) return false;
        }
        if (!_classes.TryGetValue(group, out var classes)) return true;
        foreach (var type in classes)
        {
            try
            {
                _harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception error)
            {
                // Harmony wraps the cause; the caller is told the cause.
                _onError(group, type, error is HarmonyException { InnerException: { } inner } ? inner : error);
            }
        }
        return true;
    }
}

public sealed class LazyPatch
{
    private readonly string _id;
    private readonly Action<Harmony> _apply;
    private readonly object _gate = new();
    private bool _tried;

    internal LazyPatch(string id, Action<Harmony> apply)
    {
        _id = id;
        _apply = apply;
    }

    /// <summary>
    /// Applies the patch the first time; true only on that call, when it went on. A failure is
    /// logged and not tried again.
    /// </summary>
    public bool Ensure()
    {
        lock (_gate)
        {
            if (_tried) return false;
            _tried = true;
        }
        try
        {
            _apply(new Harmony(_id));
            return true;
        }
        catch (Exception error)
        {
            Core.Log.ErrorOnce("patch-failed-" + _id, $"The patch {_id} could not be put on: {error}");
            return false;
        }
    }
}
