using System.Numerics;
using System.Security.Cryptography;

namespace NorreLin
{
    // SignatureVerifier: checks a Schnorr signature, e (h - d bits) then s (h bits), d being the
    // bits dropped from e.
    internal class SignatureVerifier
    {
        #region Internal Methods
        internal void DecrementBitIndex(uint d)
        {
            m_decrement = (int)d;
        }

        internal void SetPublicKey(PublicKeyStore publicKey)
        {
            m_publicKey = publicKey;
        }

        internal bool Verify(byte[] message, byte[] signature, uint bits)
        {
            int half = ((int)bits + m_decrement) >> 1;
            BigInteger packed = new BigInteger(signature, true, true) >> ((signature.Length << 3) - (int)bits);
            BigInteger s = packed & ((BigInteger.One << half) - 1);
            BigInteger e = packed >> half;

            // p, g and y: g^s * y^e mod p is r again when the signature is right.
            BigInteger[] key = m_publicKey.Values;
            BigInteger r = BigInteger.ModPow(key[1], s, key[0]) * BigInteger.ModPow(key[2], e, key[0]) % key[0];
            return Challenge(m_publicKey, r, message, half - m_decrement) == e;
        }

        // The first bits of SHA-256(r as N/8 bytes || message).
        internal static BigInteger Challenge(KeyStore key, BigInteger r, byte[] message, int bits)
        {
            int modulusBytes = KeyPairGenerator.ModulusBytes(key.Algorithm);
            byte[] block = new byte[modulusBytes + message.Length];
            KeyPairGenerator.WriteNumber(r, block, 0, modulusBytes);
            message.CopyTo(block, modulusBytes);

            return new BigInteger(SHA256.HashData(block), true, true) >> (256 - bits);
        }
        #endregion

        #region Private Variables
        private int m_decrement;
        private PublicKeyStore m_publicKey;
        #endregion
    }

    // SignatureSigner: the private half of SignatureVerifier, making the signatures it checks.
    internal class SignatureSigner
    {
        #region Internal Methods
        internal void DecrementBitIndex(uint d)
        {
            m_decrement = (int)d;
        }

        internal void SetPrivateKey(PrivateKeyStore privateKey)
        {
            m_privateKey = privateKey;
        }

        // Signs message into 2h - d = bits bits, high bit first.
        internal byte[] Sign(byte[] message, uint bits)
        {
            int half = ((int)bits + m_decrement) >> 1;

            // p, q, g and x: k random, r = g^k mod p, s = (k - x * e) mod q.
            BigInteger[] key = m_privateKey.Values;
            BigInteger k = KeyPairGenerator.RandomBelow(key[1]);
            BigInteger e = SignatureVerifier.Challenge(m_privateKey, BigInteger.ModPow(key[2], k, key[0]), message, half - m_decrement);
            BigInteger s = ((k - key[3] * e) % key[1] + key[1]) % key[1];

            byte[] signature = new byte[(bits + 7) >> 3];
            KeyPairGenerator.WriteNumber(((e << half) | s) << ((signature.Length << 3) - (int)bits), signature, 0, signature.Length);
            return signature;
        }
        #endregion

        #region Private Variables
        private int m_decrement;
        private PrivateKeyStore m_privateKey;
        #endregion
    }
}
