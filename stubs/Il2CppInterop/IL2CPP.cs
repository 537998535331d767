// Stand-in for the Il2Cpp interop: IL2CPP.ResolveICall hands back a delegate for an engine-internal
// call by name. The engine stand-in registers its implementations here (RegisterICall) when its
// assembly loads; nothing native is resolved.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    private static readonly Dictionary<string, MethodInfo> Calls = new(StringComparer.Ordinal);
    private static bool _engineLoaded;

    /// <summary>Stand-in only: registers the implementation of an internal call. The method is static
    /// and has the call's parameters; a generic method definition may leave the types of by-ref
    /// parameters open (the caller's own structs), and they are filled from the asked delegate type.</summary>
    public static void RegisterICall(string name, MethodInfo implementation)
    {
        lock (Calls) Calls[name] = implementation;
    }

    /// <summary>A delegate of type T calling the internal call of this name. Throws when no call of
    /// that name exists or its parameters do not fit T.</summary>
    public static T ResolveICall<T>(string name) where T : Delegate
    {
        var method = Find(name) ?? throw new MissingMethodException($"ICall {name} not resolved");
        var invoke = typeof(T).GetMethod("Invoke")!;
        var wanted = invoke.GetParameters();
        if (method.IsGenericMethodDefinition)
        {
            // Each open type parameter is read off the asked delegate's parameter in the same place.
            var open = method.GetGenericArguments();
            var closed = new Type[open.Length];
            var given = method.GetParameters();
            if (given.Length != wanted.Length)
                throw new MissingMethodException($"ICall {name} takes {given.Length} arguments, not {wanted.Length}");
            for (var i = 0; i < given.Length; i++)
            {
                var parameter = given[i].ParameterType;
                var element = parameter.IsByRef ? parameter.GetElementType()! : parameter;
                if (!element.IsGenericParameter) continue;
                var asked = wanted[i].ParameterType;
                closed[element.GenericParameterPosition] = asked.IsByRef ? asked.GetElementType()! : asked;
            }
            if (closed.Any(t => t == null))
                throw new MissingMethodException($"ICall {name}: the delegate {typeof(T).Name} leaves a type open");
            method = method.MakeGenericMethod(closed);
        }
        return (T?)Delegate.CreateDelegate(typeof(T), method, throwOnBindFailure: false)
               ?? throw new MissingMethodException($"ICall {name} does not fit the delegate {typeof(T).Name}");
    }

    private static MethodInfo? Find(string name)
    {
        lock (Calls)
            if (Calls.TryGetValue(name, out var method)) return method;
        LoadEngine();
        lock (Calls) return Calls.GetValueOrDefault(name);
    }

    // The engine stand-in registers its calls from its module initializer, which runs once its
    // assembly is loaded and its module constructor is run.
    private static void LoadEngine()
    {
        if (_engineLoaded) return;
        _engineLoaded = true;
        try
        {
            var engine = Assembly.Load("UnityEngine");
            RuntimeHelpers.RunModuleConstructor(engine.ManifestModule.ModuleHandle);
        }
        catch (FileNotFoundException)
        {
            // Without the engine stand-in no call resolves.
        }
    }
}
