using System;
using System.Text;

namespace NorreLin
{
    // Base32Decoder: Base32X, 5 bits a character, first character and high bit first.
    internal static class Base32Decoder
    {
        #region Internal Methods
        // Packs the characters' bits into whole bytes, high bit first. The bits left at the end
        // (fewer than 8) make one more byte, as its low bits.
        internal static byte[] BufFromKey(string key, int start, int length)
        {
            byte[] buf = new byte[(length * 5 + 7) >> 3];
            int bits = 0;
            int pending = 0;
            int index = 0;
            for (int i = start; i < start + length; ++i)
            {
                int value = Alphabet.IndexOf(key[i]);
                if (value < 0)
                {
                    throw new Exception("Invalid license key character.");
                }

                pending = (pending << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    buf[index++] = (byte)(pending >> bits);
                    pending &= (1 << bits) - 1;
                }
            }

            if (bits > 0)
            {
                buf[index] = (byte)pending;
            }

            return buf;
        }

        // The exact inverse of BufFromKey: length characters from buf, whose last byte holds the
        // bits left over as its low bits.
        internal static string KeyFromBuf(byte[] buf, int length)
        {
            StringBuilder key = new StringBuilder(length);
            int wholeBytes = length * 5 >> 3;
            int bits = 0;
            int pending = 0;
            for (int i = 0; i < buf.Length; ++i)
            {
                int width = i < wholeBytes ? 8 : length * 5 & 7;
                pending = (pending << width) | (buf[i] & ((1 << width) - 1));
                bits += width;
                while (bits >= 5)
                {
                    bits -= 5;
                    key.Append(Alphabet[(pending >> bits) & 31]);
                }

                pending &= (1 << bits) - 1;
            }

            return key.ToString();
        }
        #endregion

        #region Private Variables
        // A character's value is its index.
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        #endregion
    }
}
