// Stand-in for the Il2Cpp interop: Il2CppSystem delegates. Each wraps a managed delegate.
namespace Il2CppSystem;

public class Delegate : Object
{
    protected Delegate(System.Delegate? target) => Managed = target;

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
}

public class Func<TResult> : MulticastDelegate
{
    public Func(System.Func<TResult> managed) : base(managed) { }

    public TResult Invoke() => Target<System.Func<TResult>>()();
}
