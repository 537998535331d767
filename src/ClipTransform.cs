/*
 * Holds a 4x4 matrix as sixteen floats, named _rc for row r and column c, and maps world points to
 * viewport coordinates. Combine multiplies a view by a projection into one transform. ToViewport
 * and ToViewportBehind then take a point through that transform and divide by its w from row 3.
 * The front method accepts only positive w, and the behind method accepts only negative w.
 */
namespace ForgeUI;

// A 4x4 transform kept as plain floats, so it can be read on any thread without touching game objects.
public readonly struct ClipTransform
{
    /// <summary>
    /// Points are treated as column vectors (x, y, z, 1), so column 3 holds translation and row 3
    /// yields the perspective w.
    /// </summary>
    readonly float _00, _01, _02, _03;
    readonly float _10, _11, _12, _13;
    readonly float _20, _21, _22, _23;
    readonly float _30, _31, _32, _33;

    public ClipTransform(float m00, float m01, float m02, float m03,
        float m10, float m11, float m12, float m13,
        float m20, float m21, float m22, float m23,
        float m30, float m31, float m32, float m33)
    {
        _00 = m00; _01 = m01; _02 = m02; _03 = m03;
        _10 = m10; _11 = m11; _12 = m12; _13 = m13;
        _20 = m20; _21 = m21; _22 = m22; _23 = m23;
        _30 = m30; _31 = m31; _32 = m32; _33 = m33;
    }

    // Projection times view, so a point goes through the view first and the projection second.
    public static ClipTransform Combine(in ClipTransform view, in ClipTransform projection)
    {
        // Multiplies one row of projection by one column of view, taken as _0c, _1c, _2c, _3c.
        static float Dot(float a0, float a1, float a2, float a3, float b0, float b1, float b2, float b3)
            => a0 * b0 + a1 * b1 + a2 * b2 + a3 * b3;

        // Entry (r, c) is projection row r dotted with view column c, so an identity view returns
        // the projection unchanged.
        return new ClipTransform(
            Dot(projection._00, projection._01, projection._02, projection._03,
                view._00, view._10, view._20, view._30),
            Dot(projection._00, projection._01, projection._02, projection._03,
                view._01, view._11, view._21, view._31),
            Dot(projection._00, projection._01, projection._02, projection._03,
                view._02, view._12, view._22, view._32),
            Dot(projection._00, projection._01, projection._02, projection._03,
                view._03, view._13, view._23, view._33),

            Dot(projection._10, projection._11, projection._12, projection._13,
                view._00, view._10, view._20, view._30),
            Dot(projection._10, projection._11, projection._12, projection._13,
                view._01, view._11, view._21, view._31),
            Dot(projection._10, projection._11, projection._12, projection._13,
                view._02, view._12, view._22, view._32),
            Dot(projection._10, projection._11, projection._12, projection._13,
                view._03, view._13, view._23, view._33),

            Dot(projection._20, projection._21, projection._22, projection._23,
                view._00, view._10, view._20, view._30),
            Dot(projection._20, projection._21, projection._22, projection._23,
                view._01, view._11, view._21, view._31),
            Dot(projection._20, projection._21, projection._22, projection._23,
                view._02, view._12, view._22, view._32),
            Dot(projection._20, projection._21, projection._22, projection._23,
                view._03, view._13, view._23, view._33),

            Dot(projection._30, projection._31, projection._32, projection._33,
                view._00, view._10, view._20, view._30),
            Dot(projection._30, projection._31, projection._32, projection._33,
                view._01, view._11, view._21, view._31),
            Dot(projection._30, projection._31, projection._32, projection._33,
                view._02, view._12, view._22, view._32),
            Dot(projection._30, projection._31, projection._32, projection._33,
                view._03, view._13, view._23, view._33));
    }

    public bool ToViewport(float x, float y, float z, out float viewportX, out float viewportY)
    {
        // Only a point in front of the camera has a viewport position.
        var w = _30 * x + _31 * y + _32 * z + _33;

        // Zeroing first means a false return still leaves both outputs defined.
        viewportX = viewportY = 0f;
        // A w at or below 0.0001 is on or behind the camera plane, and this also avoids dividing
        // by nearly zero.
        if (w <= 0.0001f) return false;

        // The divide gives -1..1 across the screen, which is mapped to 0..1: -1 gives 0, 0 gives
        // 0.5 and 1 gives 1. Points off screen still return true, with values outside 0..1.
        viewportX = ((_00 * x + _01 * y + _02 * z + _03) / w + 1f) * 0.5f;
        // Y uses the same mapping and is not flipped.
        viewportY = ((_10 * x + _11 * y + _12 * z + _13) / w + 1f) * 0.5f;
        return true;
    }

    // The same reading for a point behind the camera, which the front test rules out.
    public bool ToViewportBehind(float x, float y, float z, out float viewportX, out float viewportY)
    {
        var w = _30 * x + _31 * y + _32 * z + _33;

        viewportX = viewportY = 0f;
        // Rejects w of -0.0001 or above, so the front and behind tests never both accept a point.
        if (w >= -0.0001f) return false;

        // A negative w flips the sign of the ratio, so with the same numerators the result lands
        // mirrored through the screen centre compared with a front point.
        viewportX = ((_00 * x + _01 * y + _02 * z + _03) / w + 1f) * 0.5f;
        viewportY = ((_10 * x + _11 * y + _12 * z + _13) / w + 1f) * 0.5f;
        return true;
    }
}
