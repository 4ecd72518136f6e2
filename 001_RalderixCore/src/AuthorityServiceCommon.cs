using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralderix.Core
{
    /// <summary>
    /// A deterministic logical zone selected by the measured XZ heightfield center.
    /// </summary>
    public readonly struct ZoneKey : IEquatable<ZoneKey>, IComparable<ZoneKey>
    {
        public ZoneKey(int x, int z)
        {
            X = x;
            Z = z;
        }

        public int X { get; }

        public int Z { get; }

        public int CompareTo(ZoneKey other)
        {
            int byX = X.CompareTo(other.X);
            // Keys are ordered by X, then by Z.
            return byX != 0 ? byX : Z.CompareTo(other.Z);
        }

        public bool Equals(ZoneKey other)
        {
            return X == other.X && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is ZoneKey && Equals((ZoneKey)obj);
        }

        public override int GetHashCode()
        {
            // This is unchecked so that a large X wraps instead of throwing in a checked build.
            return unchecked((X * 397) ^ Z);
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", X, Z);
        }
    }

    /// <summary>
    /// An authenticated client identity plus the zone-local control record identifier.
    /// </summary>
    public readonly struct AuthorityCarrierId : IEquatable<AuthorityCarrierId>
    {
        public AuthorityCarrierId(long userId, uint id)
        {
            UserId = userId;
            Id = id;
        }

        public long UserId { get; }

        public uint Id { get; }

        public bool IsNone
        {
            // The all-zero identity means no carrier, and persistence values reject it.
            get { return UserId == 0 && Id == 0; }
        }

        public bool Equals(AuthorityCarrierId other)
        {
            return UserId == other.UserId && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is AuthorityCarrierId &&
                Equals((AuthorityCarrierId)obj);
        }

        public override int GetHashCode()
        {
            return unchecked((UserId.GetHashCode() * 397) ^ Id.GetHashCode());
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", UserId, Id);
        }
    }

    /// <summary>
    /// A random 16-byte generation token compared in constant time.
    /// </summary>
    public sealed class AuthorityGeneration : IEquatable<AuthorityGeneration>
    {
        public const int Size = 16;
        private readonly byte[] _bytes;

        public AuthorityGeneration(byte[] bytes)
        {
            if (bytes == null || bytes.Length != Size)
            {
                throw new ArgumentException(
                    string.Format("generation must contain {0} bytes", Size),
                    "bytes");
            }

            // The bytes are copied in and out so holders cannot change the token.
            _bytes = (byte[])bytes.Clone();
        }

        public static AuthorityGeneration CreateRandom()
        {
            byte[] bytes = new byte[Size];
            // A cryptographic generator is used, so a token cannot be predicted from earlier ones.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return new AuthorityGeneration(bytes);
        }

        public byte[] ToArray()
        {
            return (byte[])_bytes.Clone();
        }

        public bool Equals(AuthorityGeneration other)
        {
            if (other == null)
            {
                return false;
            }

            // Every byte is visited and the differences are ORed together, so the timing does not
            // depend on where the first mismatch occurs.
            int difference = 0;
            for (int i = 0; i < Size; i++)
            {
                difference |= _bytes[i] ^ other._bytes[i];
            }

            return difference == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AuthorityGeneration);
        }

        public override int GetHashCode()
        {
            // Only the first four bytes feed the hash; equal tokens still hash equally.
            return _bytes[0] | (_bytes[1] << 8) | (_bytes[2] << 16) |
                (_bytes[3] << 24);
        }

        public override string ToString()
        {
            // This yields 32 uppercase hex characters with no separators.
            return BitConverter.ToString(_bytes).Replace("-", "");
        }
    }
}
