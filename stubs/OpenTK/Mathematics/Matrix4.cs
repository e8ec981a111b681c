// Stand-in for OpenTK 4's OpenTK.Mathematics.Matrix4, written from MidiX's callers.
// Row-major with row vectors, as in OpenTK: a point transforms as v' = v * M, translation sits in
// Row3, and A * B applies A first, then B. The 16 floats lie in memory Row0 first, which is what
// GL.UniformMatrix4 uploads.
using System.Runtime.InteropServices;

namespace OpenTK.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct Matrix4
{
    public Vector4 Row0;
    public Vector4 Row1;
    public Vector4 Row2;
    public Vector4 Row3;

    public Matrix4(Vector4 row0, Vector4 row1, Vector4 row2, Vector4 row3)
    {
        Row0 = row0;
        Row1 = row1;
        Row2 = row2;
        Row3 = row3;
    }

    public readonly float Determinant
    {
        get
        {
            float a = Row0.X, b = Row0.Y, c = Row0.Z, d = Row0.W;
            float e = Row1.X, f = Row1.Y, g = Row1.Z, h = Row1.W;
            float i = Row2.X, j = Row2.Y, k = Row2.Z, l = Row2.W;
            float m = Row3.X, n = Row3.Y, o = Row3.Z, p = Row3.W;
            // 2x2 minors of the bottom two rows, then cofactor expansion along Row0 and Row1.
            float kp = k * p - l * o, jp = j * p - l * n, jo = j * o - k * n;
            float ip = i * p - l * m, io = i * o - k * m, iN = i * n - j * m;
            return a * (f * kp - g * jp + h * jo)
                 - b * (e * kp - g * ip + h * io)
                 + c * (e * jp - f * ip + h * iN)
                 - d * (e * jo - f * io + g * iN);
        }
    }

    public static Matrix4 operator *(Matrix4 left, Matrix4 right) => new(
        Vector4.TransformRow(left.Row0, right),
        Vector4.TransformRow(left.Row1, right),
        Vector4.TransformRow(left.Row2, right),
        Vector4.TransformRow(left.Row3, right));

    /// <summary>A right-handed view matrix: the camera at <paramref name="eye"/> looks at <paramref name="target"/>.</summary>
    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
    {
        Vector3 z = Vector3.Normalize(eye - target);
        Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
        Vector3 y = Vector3.Normalize(Vector3.Cross(z, x));
        return new Matrix4(
            new Vector4(x.X, y.X, z.X, 0f),
            new Vector4(x.Y, y.Y, z.Y, 0f),
            new Vector4(x.Z, y.Z, z.Z, 0f),
            new Vector4(-Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1f));
    }
}
