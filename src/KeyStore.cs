using System;
using System.Linq;
using System.Numerics;

namespace NorreLin
{
    // KeyStore: a signing key as big-endian unsigned numbers, in widths fixed by its algorithm.
    internal abstract class KeyStore
    {
        #region Internal Methods
        // Reads the key in alg's widths, which is why SignatureSize must be set first.
        internal void Init(KeyPairGenerator.SignatureAlgorithm alg, byte[] keyBytes)
        {
            int[] widths = GetWidths(alg);
            BigInteger[] values = new BigInteger[widths.Length];
            for (int i = 0, offset = 0; i < widths.Length; offset += widths[i++])
            {
                values[i] = new BigInteger(new ReadOnlySpan<byte>(keyBytes, offset, widths[i]), true, true);
            }

            Set(alg, values);
        }

        // Writes the held key in the widths it was made or loaded with; null when none is held.
        internal void Init(KeyPairGenerator.SignatureAlgorithm alg, out byte[] keyBytes)
        {
            keyBytes = null;
            if (m_values != null)
            {
                int[] widths = GetWidths(m_alg);
                keyBytes = new byte[widths.Sum()];
                for (int i = 0, offset = 0; i < widths.Length; offset += widths[i++])
                {
                    KeyPairGenerator.WriteNumber(m_values[i], keyBytes, offset, widths[i]);
                }
            }
        }

        internal void Set(KeyPairGenerator.SignatureAlgorithm alg, params BigInteger[] values)
        {
            m_alg = alg;
            m_values = values;
        }

        internal KeyPairGenerator.SignatureAlgorithm Algorithm
        {
            get
            {
                return m_alg;
            }
        }

        // The key's numbers, in the order of GetWidths.
        internal BigInteger[] Values
        {
            get
            {
                return m_values;
            }
        }
        #endregion

        #region Protected Methods
        protected abstract int[] GetWidths(KeyPairGenerator.SignatureAlgorithm alg);
        #endregion

        #region Private Variables
        private KeyPairGenerator.SignatureAlgorithm m_alg;
        private BigInteger[] m_values;
        #endregion
    }

    // PublicKeyStore: p, g and y, N/8 bytes each.
    internal class PublicKeyStore : KeyStore
    {
        protected override int[] GetWidths(KeyPairGenerator.SignatureAlgorithm alg)
        {
            int modulusBytes = KeyPairGenerator.ModulusBytes(alg);
            return new int[] { modulusBytes, modulusBytes, modulusBytes };
        }
    }

    // PrivateKeyStore: p, q, g and x; q and x in whole bytes of h bits.
    internal class PrivateKeyStore : KeyStore
    {
        protected override int[] GetWidths(KeyPairGenerator.SignatureAlgorithm alg)
        {
            int modulusBytes = KeyPairGenerator.ModulusBytes(alg);
            int halfBytes = (KeyPairGenerator.HalfBits(alg) + 7) >> 3;
            return new int[] { modulusBytes, halfBytes, modulusBytes, halfBytes };
        }
    }
}
