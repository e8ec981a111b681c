// Stand-in for OpenTK 4's OpenTK.Mathematics Vector2, Vector3 and Vector4, written from MidiX's
// callers. Vectors are rows: a point is transformed as point * matrix (see Matrix4).
using System;

namespace OpenTK.Mathematics;

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }
}

public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 operator -(Vector3 left, Vector3 right) =>
        new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    public static float Dot(Vector3 left, Vector3 right) =>
        left.X * right.X + left.Y * right.Y + left.Z * right.Z;

    public static Vector3 Cross(Vector3 left, Vector3 right) =>
        new(left.Y * right.Z - left.Z * right.Y,
            left.Z * right.X - left.X * right.Z,
            left.X * right.Y - left.Y * right.X);

    public static Vector3 Normalize(Vector3 vector)
    {
        float scale = 1f / MathF.Sqrt(Dot(vector, vector));
        return new(vector.X * scale, vector.Y * scale, vector.Z * scale);
    }
}

public struct Vector4
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vector4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>The row vector <paramref name="vec"/> times <paramref name="mat"/>.</summary>
    public static Vector4 TransformRow(Vector4 vec, Matrix4 mat) =>
        new(vec.X * mat.Row0.X + vec.Y * mat.Row1.X + vec.Z * mat.Row2.X + vec.W * mat.Row3.X,
            vec.X * mat.Row0.Y + vec.Y * mat.Row1.Y + vec.Z * mat.Row2.Y + vec.W * mat.Row3.Y,
            vec.X * mat.Row0.Z + vec.Y * mat.Row1.Z + vec.Z * mat.Row2.Z + vec.W * mat.Row3.Z,
            vec.X * mat.Row0.W + vec.Y * mat.Row1.W + vec.Z * mat.Row2.W + vec.W * mat.Row3.W);
}
