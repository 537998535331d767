// Stand-in for the Il2Cpp interop: Il2CppSystem delegates. Each wraps a managed delegate, and a managed
// delegate converts to one implicitly, as the interop's generated conversions allow.
using System.Diagnostics.CodeAnalysis;

namespace Il2CppSystem;

public class Delegate : Object
{
    protected Delegate(System.Delegate? target) => Managed = target;

    public Delegate(IntPtr pointer) : base(pointer) { }

    /// <summary>The managed delegate this one calls.</summary>
    protected System.Delegate? Managed { get; }

    /// <summary>The wrapper's object holds the delegate; a wrapper made from a pointer looks it up.</summary>
    protected TDelegate Target<TDelegate>() where TDelegate : System.Delegate
        => (Managed ?? (Resolved as Delegate)?.Managed) as TDelegate
           ?? throw new NullReferenceException("The delegate has no target.");
}

public class MulticastDelegate : Delegate
{
    protected MulticastDelegate(System.Delegate? target) : base(target) { }

    public MulticastDelegate(IntPtr pointer) : base(pointer) { }
}

public class Action : MulticastDelegate
{
    public Action(System.Action managed) : base(managed) { }

    public Action(IntPtr pointer) : base(pointer) { }

    public void Invoke() => Target<System.Action>()();

    [return: NotNullIfNotNull(nameof(managed))]
    public static implicit operator Action?(System.Action? managed) => managed == null ? null : new Action(managed);
}

public class Func<TResult> : MulticastDelegate
{
    public Func(System.Func<TResult> managed) : base(managed) { }

    public Func(IntPtr pointer) : base(pointer) { }

    public TResult Invoke() => Target<System.Func<TResult>>()();

    [return: NotNullIfNotNull(nameof(managed))]
    public static implicit operator Func<TResult>?(System.Func<TResult>? managed) => managed == null ? null : new Func<TResult>(managed);
}
