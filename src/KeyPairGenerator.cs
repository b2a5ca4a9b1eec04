using System;
using System.Numerics;
using System.Security.Cryptography;

namespace NorreLin
{
    // KeyPairGenerator: makes Schnorr key pairs in a prime-order subgroup: p an N-bit prime, q an
    // h-bit prime dividing p - 1, g of order q, x the private and y = g^x mod p the public number.
    internal static class KeyPairGenerator
    {
        #region Internal Enumerations
        internal enum SignatureAlgorithm
        {
            SizeAny = 0,
            Size128,
            Size192,
            Size216,
            Size248,
            Size288,
            Size384,
            Size448,
            Size512,
            Size640
        }
        #endregion

        #region Internal Methods
        internal static void GenerateKeyPair(SignatureAlgorithm alg, PrivateKeyStore privateStore, PublicKeyStore publicStore)
        {
            int bits = ModulusBytes(alg) << 3;

            BigInteger q;
            do
            {
                q = RandomBits(HalfBits(alg), true);
            }
            while (!IsProbablePrime(q));

            // p = x - (x mod 2q) + 1 for a random N-bit x, so that q divides p - 1.
            BigInteger p;
            do
            {
                BigInteger x = RandomBits(bits, true);
                p = x - x % (q << 1) + 1;
            }
            while (p.GetBitLength() != bits || !IsProbablePrime(p));

            BigInteger g;
            do
            {
                g = BigInteger.ModPow(RandomBelow(p), (p - 1) / q, p);
            }
            while (g.IsOne);

            BigInteger privateNumber = RandomBelow(q);
            privateStore.Set(alg, p, q, g, privateNumber);
            publicStore.Set(alg, p, g, BigInteger.ModPow(g, privateNumber, p));
        }

        // N / 8, the width in bytes of p, g and y.
        internal static int ModulusBytes(SignatureAlgorithm alg)
        {
            return m_modulusBits[(int)alg] >> 3;
        }

        // h, the bit length of q and of s, that SignatureSize pairs with the algorithm.
        internal static int HalfBits(SignatureAlgorithm alg)
        {
            return m_halfBits[(int)alg];
        }

        // A random number in [1, limit - 1].
        internal static BigInteger RandomBelow(BigInteger limit)
        {
            BigInteger value;
            do
            {
                value = RandomBits((int)limit.GetBitLength(), false);
            }
            while (value.IsZero || value >= limit);

            return value;
        }

        // Writes value big-endian, unsigned, right-aligned in width bytes at offset.
        internal static void WriteNumber(BigInteger value, byte[] buf, int offset, int width)
        {
            int count = value.GetByteCount(true);
            value.TryWriteBytes(new Span<byte>(buf, offset + width - count, count), out count, true, true);
        }
        #endregion

        #region Private Methods
        private static BigInteger RandomBits(int bits, bool highBitSet)
        {
            byte[] buf = RandomNumberGenerator.GetBytes((bits + 7) >> 3);
            buf[0] &= (byte)(0xFF >> ((buf.Length << 3) - bits));
            BigInteger value = new BigInteger(buf, true, true);

            return highBitSet ? value | BigInteger.One << (bits - 1) : value;
        }

        // Miller-Rabin with 40 random bases.
        private static bool IsProbablePrime(BigInteger n)
        {
            if (n.IsEven)
            {
                return false;
            }

            BigInteger d = n - 1;
            int r = 0;
            for (; d.IsEven; ++r)
            {
                d >>= 1;
            }

            for (int round = 0; round < 40; ++round)
            {
                // A base in [2, n - 2]; n passes when x is 1, or reaches n - 1 by squaring.
                BigInteger x = BigInteger.ModPow(RandomBelow(n - 2) + 1, d, n);
                if (!x.IsOne)
                {
                    for (int i = 1; i < r && x != n - 1; ++i)
                    {
                        x = x * x % n;
                    }

                    if (x != n - 1)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion

        #region Private Variables
        // Indexed by SignatureAlgorithm, SizeAny first.
        private static readonly int[] m_modulusBits = { 0, 128, 192, 216, 248, 288, 384, 448, 512, 640 };
        private static readonly int[] m_halfBits = { 0, 54, 73, 79, 91, 100, 120, 131, 141, 161 };
        #endregion
    }
}
