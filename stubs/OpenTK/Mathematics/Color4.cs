// Stand-in for OpenTK 4's OpenTK.Mathematics.Color4, written from MidiX's callers.
using System;

namespace OpenTK.Mathematics;

/// <summary>An RGBA colour with float channels, normally 0 to 1.</summary>
public struct Color4 : IEquatable<Color4>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color4(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public static Color4 White => new(1f, 1f, 1f, 1f);

    public static Color4 Black => new(0f, 0f, 0f, 1f);

    /// <summary>White at zero alpha, as in OpenTK.</summary>
    public static Color4 Transparent => new(1f, 1f, 1f, 0f);

    public static bool operator ==(Color4 left, Color4 right) => left.Equals(right);

    public static bool operator !=(Color4 left, Color4 right) => !left.Equals(right);

    public bool Equals(Color4 other) => R == other.R && G == other.G && B == other.B && A == other.A;

    public override bool Equals(object? obj) => obj is Color4 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
}
