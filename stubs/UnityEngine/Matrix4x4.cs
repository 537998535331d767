// Stand-in for the Unity engine: Matrix4x4, a plain 4x4 float matrix. Fields are named m<row><column>
// and laid out column by column, as in the engine; vectors are columns (M * v).
namespace UnityEngine;

public struct Matrix4x4 : IEquatable<Matrix4x4>
{
    public float m00;
    public float m10;
    public float m20;
    public float m30;
    public float m01;
    public float m11;
    public float m21;
    public float m31;
    public float m02;
    public float m12;
    public float m22;
    public float m32;
    public float m03;
    public float m13;
    public float m23;
    public float m33;

    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
    {
        m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
        m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
        m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
        m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
    }

    public static Matrix4x4 zero => default;

    public static Matrix4x4 identity => new(new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f),
        new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, 0f, 0f, 1f));

    /// <summary>By row and column.</summary>
    public float this[int row, int column]
    {
        readonly get => this[row + column * 4];
        set => this[row + column * 4] = value;
    }

    /// <summary>By index in column order (row + column * 4).</summary>
    public float this[int index]
    {
        readonly get => index switch
        {
            0 => m00, 1 => m10, 2 => m20, 3 => m30,
            4 => m01, 5 => m11, 6 => m21, 7 => m31,
            8 => m02, 9 => m12, 10 => m22, 11 => m32,
            12 => m03, 13 => m13, 14 => m23, 15 => m33,
            _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
        };
        set
        {
            switch (index)
            {
                case 0: m00 = value; break;
                case 1: m10 = value; break;
                case 2: m20 = value; break;
                case 3: m30 = value; break;
                case 4: m01 = value; break;
                case 5: m11 = value; break;
                case 6: m21 = value; break;
                case 7: m31 = value; break;
                case 8: m02 = value; break;
                case 9: m12 = value; break;
                case 10: m22 = value; break;
                case 11: m32 = value; break;
                case 12: m03 = value; break;
                case 13: m13 = value; break;
                case 14: m23 = value; break;
                case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }
    }

    public readonly Vector4 GetColumn(int index) => new(this[0, index], this[1, index], this[2, index], this[3, index]);

    /// <summary>The lengths of the first three columns.</summary>
    public readonly Vector3 lossyScale => new(
        new Vector3(m00, m10, m20).magnitude, new Vector3(m01, m11, m21).magnitude, new Vector3(m02, m12, m22).magnitude);

    /// <summary>The rotation of the first three columns, scale removed.</summary>
    public readonly Quaternion rotation
    {
        get
        {
            var xAxis = new Vector3(m00, m10, m20).normalized;
            var yAxis = new Vector3(m01, m11, m21).normalized;
            var zAxis = new Vector3(m02, m12, m22).normalized;
            if (xAxis.sqrMagnitude < 1e-10f || yAxis.sqrMagnitude < 1e-10f || zAxis.sqrMagnitude < 1e-10f)
                return Quaternion.identity;
            return Quaternion.FromAxes(xAxis, yAxis, zAxis);
        }
    }

    public readonly Matrix4x4 inverse => Inverse(this);

    public static Matrix4x4 Inverse(Matrix4x4 matrix)
    {
        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero, as the engine does.
        var a = new double[4, 8];
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++) a[r, c] = matrix[r, c];
            a[r, r + 4] = 1.0;
        }
        for (var column = 0; column < 4; column++)
        {
            var pivot = column;
            for (var r = column + 1; r < 4; r++)
                if (Math.Abs(a[r, column]) > Math.Abs(a[pivot, column])) pivot = r;
            if (Math.Abs(a[pivot, column]) < 1e-12) return zero;
            if (pivot != column)
                for (var c = 0; c < 8; c++) (a[pivot, c], a[column, c]) = (a[column, c], a[pivot, c]);
            var scale = a[column, column];
            for (var c = 0; c < 8; c++) a[column, c] /= scale;
            for (var r = 0; r < 4; r++)
            {
                if (r == column) continue;
                var factor = a[r, column];
                if (factor == 0.0) continue;
                for (var c = 0; c < 8; c++) a[r, c] -= factor * a[column, c];
            }
        }
        var result = new Matrix4x4();
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                result[r, c] = (float)a[r, c + 4];
        return result;
    }

    public static Matrix4x4 Scale(Vector3 vector)
    {
        var result = identity;
        result.m00 = vector.x;
        result.m11 = vector.y;
        result.m22 = vector.z;
        return result;
    }

    public static Matrix4x4 Rotate(Quaternion q)
    {
        float x = q.x * 2f, y = q.y * 2f, z = q.z * 2f;
        float xx = q.x * x, yy = q.y * y, zz = q.z * z;
        float xy = q.x * y, xz = q.x * z, yz = q.y * z;
        float wx = q.w * x, wy = q.w * y, wz = q.w * z;
        var result = identity;
        result.m00 = 1f - (yy + zz); result.m10 = xy + wz; result.m20 = xz - wy;
        result.m01 = xy - wz; result.m11 = 1f - (xx + zz); result.m21 = yz + wx;
        result.m02 = xz + wy; result.m12 = yz - wx; result.m22 = 1f - (xx + yy);
        return result;
    }

    /// <summary>Translation, then rotation, then scale, as one matrix (T * R * S).</summary>
    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        var result = Rotate(rotation);
        result.m00 *= scale.x; result.m10 *= scale.x; result.m20 *= scale.x;
        result.m01 *= scale.y; result.m11 *= scale.y; result.m21 *= scale.y;
        result.m02 *= scale.z; result.m12 *= scale.z; result.m22 *= scale.z;
        result.m03 = position.x;
        result.m13 = position.y;
        result.m23 = position.z;
        return result;
    }

    /// <summary>A right-handed perspective projection to clip space -1..1 (the engine's camera convention:
    /// the camera looks down its -z).</summary>
    public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
    {
        var f = 1f / MathF.Tan(fov * Mathf.Deg2Rad * 0.5f);
        var result = zero;
        result.m00 = f / aspect;
        result.m11 = f;
        result.m22 = -(zFar + zNear) / (zFar - zNear);
        result.m23 = -2f * zFar * zNear / (zFar - zNear);
        result.m32 = -1f;
        return result;
    }

    public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
    {
        var result = identity;
        result.m00 = 2f / (right - left);
        result.m11 = 2f / (top - bottom);
        result.m22 = -2f / (zFar - zNear);
        result.m03 = -(right + left) / (right - left);
        result.m13 = -(top + bottom) / (top - bottom);
        result.m23 = -(zFar + zNear) / (zFar - zNear);
        return result;
    }

    public readonly Vector3 MultiplyPoint(Vector3 point)
    {
        var x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
        var y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
        var z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
        var w = m30 * point.x + m31 * point.y + m32 * point.z + m33;
        w = 1f / w;
        return new Vector3(x * w, y * w, z * w);
    }

    public readonly Vector3 MultiplyPoint3x4(Vector3 point) => new(
        m00 * point.x + m01 * point.y + m02 * point.z + m03,
        m10 * point.x + m11 * point.y + m12 * point.z + m13,
        m20 * point.x + m21 * point.y + m22 * point.z + m23);

    public readonly Vector3 MultiplyVector(Vector3 vector) => new(
        m00 * vector.x + m01 * vector.y + m02 * vector.z,
        m10 * vector.x + m11 * vector.y + m12 * vector.z,
        m20 * vector.x + m21 * vector.y + m22 * vector.z);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var result = new Matrix4x4();
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                result[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return result;
    }

    public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new(
        m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
        m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
        m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
        m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

    public readonly bool Equals(Matrix4x4 other)
        => GetColumn(0).Equals(other.GetColumn(0)) && GetColumn(1).Equals(other.GetColumn(1))
           && GetColumn(2).Equals(other.GetColumn(2)) && GetColumn(3).Equals(other.GetColumn(3));

    public override readonly bool Equals(object? other) => other is Matrix4x4 m && Equals(m);
    public override readonly int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));

    public override readonly string ToString()
        => $"{m00:F5}\t{m01:F5}\t{m02:F5}\t{m03:F5}\n{m10:F5}\t{m11:F5}\t{m12:F5}\t{m13:F5}\n" +
           $"{m20:F5}\t{m21:F5}\t{m22:F5}\t{m23:F5}\n{m30:F5}\t{m31:F5}\t{m32:F5}\t{m33:F5}\n";
}
