// Stand-in for the Unity engine: Time, Screen, Cursor and Debug - plain state the host sets through
// EngineHost (Step advances the clock).
namespace UnityEngine;

public static class Time
{
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;

    internal static void Advance(float seconds)
    {
        unscaledDeltaTime = seconds;
        unscaledTime += seconds;
        deltaTime = seconds * timeScale;
        time += deltaTime;
        frameCount++;
    }
}

public static class Screen
{
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;

    internal static void SetSize(int newWidth, int newHeight)
    {
        width = Math.Max(1, newWidth);
        height = Math.Max(1, newHeight);
    }
}

public enum CursorLockMode
{
    None = 0,
    Locked = 1,
    Confined = 2,
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public enum LogType
{
    Error = 0,
}

/// <summary>The engine's log: messages are kept (Debug.Messages) for the host and tests to read.</summary>
public static class Debug
{
    /// <summary>Stand-in only: every message logged, with its kind.</summary>
    public static readonly List<(LogType Type, string Message)> Messages = new();

    public static void LogError(object? message) => Add(LogType.Error, message);

    private static void Add(LogType type, object? message)
    {
        lock (Messages) Messages.Add((type, message?.ToString() ?? "Null"));
    }
}
