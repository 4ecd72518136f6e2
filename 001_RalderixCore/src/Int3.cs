/*
 * An immutable integer 3D coordinate with component-wise addition and subtraction. Equality
 * compares all three components, and the hash mixes them with 397. That lets it key the HashSet
 * and Dictionary uses in the voxel code.
 */
namespace Ralderix.Core {

/// <summary>Integer voxel coordinate. Mirrors <c>UnityEngine.Vector3Int</c> (x, y, z).</summary>
public readonly struct Int3 : System.IEquatable<Int3>
{
    public readonly int X, Y, Z;

    public Int3(int x, int y, int z) { X = x; Y = y; Z = z; }

    public static Int3 operator +(Int3 a, Int3 b) { return new Int3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static Int3 operator -(Int3 a, Int3 b) { return new Int3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

    public bool Equals(Int3 other) { return X == other.X && Y == other.Y && Z == other.Z; }
    public override bool Equals(object obj) { return obj is Int3 && Equals((Int3)obj); }
    public override int GetHashCode() { return (X * 397 ^ Y) * 397 ^ Z; }
    public override string ToString() { return $"({X}, {Y}, {Z})"; }
}
}
