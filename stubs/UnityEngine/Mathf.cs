// Stand-in for the Unity engine: Mathf and Random, plain float maths (Random draws from a seedable
// System.Random).
namespace UnityEngine;

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Infinity = float.PositiveInfinity;
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;

    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Ceil(float f) => MathF.Ceiling(f);
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public static class Random
{
    /// <summary>
    /// NextDouble stays below 1, so value never reaches 1 here, whereas Unity's Random.value can
    /// also give exactly 1.
    /// </summary>
    private static System.Random _random = new();

    /// <summary>0..1.</summary>
    public static float value => (float)_random.NextDouble();
}
