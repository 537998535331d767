// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour. A component knows its
// GameObject (set by AddComponent) and answers the same searches as it. Nothing runs by itself: the
// engine sends no messages (Awake, Update ...) to components.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Component : Object
{
    [NotCopied] private GameObject? _gameObject;

    public Component()
    {
    }

    private Component Me => Self as Component ?? this;

    internal void SetGameObject(GameObject go) => _gameObject = go;

    public GameObject gameObject => Me._gameObject!;

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject != null ? gameObject.name : base.name;
        set
        {
            if (gameObject != null) gameObject.name = value;
            else base.name = value;
        }
    }

    public T? GetComponent<T>() where T : Il2CppObjectBase => gameObject.GetComponent<T>();

    public Il2CppArrayBase<T> GetComponents<T>() where T : Il2CppObjectBase => gameObject.GetComponents<T>();

    public T? GetComponentInChildren<T>() where T : Il2CppObjectBase => gameObject.GetComponentInChildren<T>(false);

    public T? GetComponentInChildren<T>(bool includeInactive) where T : Il2CppObjectBase => gameObject.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Il2CppObjectBase => gameObject.GetComponentsInChildren<T>();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase
        => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T? GetComponentInParent<T>() where T : Il2CppObjectBase => gameObject.GetComponentInParent<T>();

    public T? GetComponentInParent<T>(bool includeInactive) where T : Il2CppObjectBase => gameObject.GetComponentInParent<T>(includeInactive);

}

public class Behaviour : Component
{
    private bool _enabled = true;

    public Behaviour()
    {
    }

    private Behaviour Me => Self as Behaviour ?? this;

    /// <summary>
    /// Setting enabled here only stores the flag, while in Unity, switching a behaviour on or off
    /// on an active GameObject also calls its OnEnable or OnDisable.
    /// </summary>
    public bool enabled
    {
        get => Me._enabled;
        set => Me._enabled = value;
    }

    public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour()
    {
    }
}
