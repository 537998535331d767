// Stand-in for the Unity engine: UnityEvent and UnityAction, a list of listeners called in order.
namespace UnityEngine.Events;

/// <summary>The engine's callback delegate; a managed Action converts to it.</summary>
public sealed class UnityAction : Il2CppSystem.MulticastDelegate
{
    public UnityAction(System.Action managed) : base(managed)
    {
    }

    public void Invoke() => Target<System.Action>()();
}

public class UnityEvent : Il2CppSystem.Object
{
    private readonly List<UnityAction> _listeners = new();

    public UnityEvent()
    {
    }

    private List<UnityAction> Listeners => (Resolved as UnityEvent ?? this)._listeners;

    public void AddListener(UnityAction call) => Listeners.Add(call);

    public void Invoke()
    {
        foreach (var listener in Listeners.ToArray()) listener.Invoke();
    }
}
