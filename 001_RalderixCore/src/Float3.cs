/*
 * Immutable float vector with component-wise add, subtract and scale, dot and cross products and
 * Euclidean length; Normalized multiplies by the reciprocal length and returns a zero vector for
 * zero length instead of dividing by zero.
 */
using System;

namespace Ralderix.Core {

/// <summary>Float vector. Mirrors <c>UnityEngine.Vector3</c> (x, y, z).</summary>
public readonly struct Float3
{
    public readonly float X, Y, Z;

    public Float3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Float3 operator +(Float3 a, Float3 b) { return new Float3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static Float3 operator -(Float3 a, Float3 b) { return new Float3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static Float3 operator *(Float3 a, float s) { return new Float3(a.X * s, a.Y * s, a.Z * s); }

    public static float Dot(Float3 a, Float3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

    public static Float3 Cross(Float3 a, Float3 b)
    {
        // Cross((1,0,0),(0,1,0)) gives (0,0,1); swapping the arguments flips the sign.
        return new Float3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public float Length() { return (float)Math.Sqrt(Dot(this, this)); }

    /// <summary>Unit vector in the same direction; a zero vector stays zero.</summary>
    public Float3 Normalized()
    {
        float length = Length();
        // Example: (3,4,0) has length 5 and becomes (0.6,0.8,0).
        return length > 0f ? this * (1f / length) : new Float3(0f, 0f, 0f);
    }
}
}
