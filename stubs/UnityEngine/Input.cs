// Stand-in for the Unity engine: Input reads the keys, buttons, pointer, scroll and axes the host set
// through EngineHost; Down/Up are true for the one frame (Step) in which the change was seen.
namespace UnityEngine;

public static class Input
{
    public static bool GetKey(KeyCode key)
    {
        lock (EngineHost.Gate) return EngineHost.KeysHeld.Contains(key);
    }

    public static bool GetKeyDown(KeyCode key)
    {
        lock (EngineHost.Gate) return EngineHost.KeysDown.Contains(key);
    }

    public static bool GetKeyUp(KeyCode key)
    {
        lock (EngineHost.Gate) return EngineHost.KeysUp.Contains(key);
    }

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

    public static bool anyKey
    {
        get
        {
            lock (EngineHost.Gate) return EngineHost.KeysHeld.Count > 0;
        }
    }

    public static bool anyKeyDown
    {
        get
        {
            lock (EngineHost.Gate) return EngineHost.KeysDown.Count > 0;
        }
    }

    public static Vector3 mousePosition => EngineHost.MousePosition;

    public static Vector2 mouseScrollDelta => EngineHost.MouseScroll;

    /// <summary>The axis value the host set for this frame (e.g. "Mouse X"), else 0.</summary>
    public static float GetAxisRaw(string axisName) => EngineHost.Axis(axisName);
}
