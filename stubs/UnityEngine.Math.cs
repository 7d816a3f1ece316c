/*
 * Stand-in of the engine's math types, as the plugin calls them: vectors, quaternions, matrices
 * and Mathf. The conventions are the engine's (left-handed, angles in degrees, Matrix4x4 acting on
 * column vectors, Mathf.Sign(0) = 1); System.Numerics does the work.
 */
using System;
using SN = System.Numerics;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 one => new Vector2(1f, 1f);
    public float magnitude => Mathf.Sqrt(x * x + y * y);
    public static float Angle(Vector2 from, Vector2 to) => Vector3.Angle(from, to);
    public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal Vector3(SN.Vector3 v) : this(v.X, v.Y, v.Z) { }
    internal SN.Vector3 N => new SN.Vector3(x, y, z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : new Vector3();
    public static float Dot(Vector3 a, Vector3 b) => SN.Vector3.Dot(a.N, b.N);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(SN.Vector3.Cross(a.N, b.N));

    /// <summary>Angle between the two directions in degrees, 0 when one of them has no length.</summary>
    public static float Angle(Vector3 from, Vector3 to)
    {
        float d = Mathf.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        => Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));

    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
    {
        float sqr = normal.sqrMagnitude;
        return sqr < Mathf.Epsilon ? v : v - normal * (Dot(v, normal) / sqr);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
}

public struct Quaternion
{
    public float x, y, z, w;
    internal Quaternion(SN.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }
    internal SN.Quaternion N => new SN.Quaternion(x, y, z, w);
    public static Quaternion identity => new Quaternion(SN.Quaternion.Identity);

    /// <summary>a * b turns by b first, then by a.</summary>
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.N * b.N);
    public static Vector3 operator *(Quaternion q, Vector3 v) => new Vector3(SN.Vector3.Transform(v.N, q.N));
    public static Quaternion Inverse(Quaternion q) => new Quaternion(SN.Quaternion.Inverse(q.N));

    public static Quaternion AngleAxis(float angle, Vector3 axis)
        => axis.sqrMagnitude < 1e-12f ? identity
            : new Quaternion(SN.Quaternion.CreateFromAxisAngle(axis.normalized.N, angle * Mathf.Deg2Rad));

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 axis = Vector3.Cross(from, to);
        // Opposite directions have no cross product: any axis across them turns by 180 degrees.
        if (axis.sqrMagnitude < 1e-12f * from.sqrMagnitude * to.sqrMagnitude && Vector3.Dot(from, to) < 0f)
        {
            axis = Vector3.Cross(from, new Vector3(1f, 0f, 0f));
            if (axis.sqrMagnitude < 1e-12f) axis = Vector3.Cross(from, new Vector3(0f, 1f, 0f));
        }
        return AngleAxis(Vector3.Angle(from, to), axis);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        => new Quaternion(SN.Quaternion.Slerp(a.N, b.N, Mathf.Clamp(t, 0f, 1f)));

    /// <summary>The rotation whose z axis is forward and whose y axis lies toward up.</summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        // A zero forward is normalized here into NaN components, which the returned rotation
        // carries, whereas Unity logs that the viewing vector is zero and returns the identity.
        SN.Vector3 z = SN.Vector3.Normalize(forward.N);
        SN.Vector3 x = SN.Vector3.Normalize(SN.Vector3.Cross(upwards.N, z));
        SN.Vector3 y = SN.Vector3.Cross(z, x);
        return new Quaternion(SN.Quaternion.CreateFromRotationMatrix(new SN.Matrix4x4(
            x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f)));
    }
}

/// <summary>
/// Acts on column vectors, as in the engine; it keeps the transposed System.Numerics matrix, which
/// acts on row vectors.
/// </summary>
public struct Matrix4x4
{
    private SN.Matrix4x4 _rows;
    internal Matrix4x4(SN.Matrix4x4 rows) { _rows = rows; }

    /// <summary>Maps world points into the space of a frame at the given place and rotation.</summary>
    internal static Matrix4x4 WorldToLocal(Vector3 position, Quaternion rotation)
    {
        SN.Matrix4x4.Invert(SN.Matrix4x4.CreateFromQuaternion(rotation.N) * SN.Matrix4x4.CreateTranslation(position.N), out var inv);
        return new Matrix4x4(inv);
    }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b._rows * a._rows);

    public Matrix4x4 inverse
    {
        get { SN.Matrix4x4.Invert(_rows, out var inv); return new Matrix4x4(inv); }
    }

    public Vector4 GetColumn(int index)
    {
        SN.Matrix4x4 m = _rows;
        switch (index)
        {
            case 0: return new Vector4(m.M11, m.M12, m.M13, m.M14);
            case 1: return new Vector4(m.M21, m.M22, m.M23, m.M24);
            case 2: return new Vector4(m.M31, m.M32, m.M33, m.M34);
            // Any index other than 0 to 2, negative or above 3 included, returns the last column
            // here, where Unity throws an IndexOutOfRangeException.
            default: return new Vector4(m.M41, m.M42, m.M43, m.M44);
        }
    }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public Vector2 size => new Vector2(width, height);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public static class Mathf
{
    public const float Deg2Rad = (float)(Math.PI / 180.0);
    public const float Rad2Deg = (float)(180.0 / Math.PI);
    public const float Epsilon = float.Epsilon;
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Abs(float f) => Math.Abs(f);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static float MoveTowards(float current, float target, float maxDelta)
        => Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

    /// <summary>Eases t (clamped to 0..1) with 3t² − 2t³ between from and to.</summary>
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp(t, 0f, 1f);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
}
