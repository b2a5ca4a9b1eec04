using System;

namespace NorreLin
{
    // BitBuffer: a bit stream over a byte array, bit 0 being the high bit of byte 0.
    internal class BitBuffer
    {
        #region Internal Methods
        internal void Init(int bits)
        {
            Init(new byte[0], bits);
        }

        internal void Init(byte[] buf, int bits)
        {
            // Holds the whole bytes that the bits need, copied from buf; missing bytes are zero.
            m_buf = new byte[(bits + 7) >> 3];
            Array.Copy(buf, m_buf, Math.Min(buf.Length, m_buf.Length));
            m_pos = 0;
        }

        internal void Rewind()
        {
            m_pos = 0;
        }

        internal void SeekFromBeginning(int bit)
        {
            m_pos = bit;
        }

        // Writes the first bits of buf at the position.
        internal void Write(byte[] buf, int bits)
        {
            for (int i = 0; i < bits; ++i, ++m_pos)
            {
                SetBit(m_buf, m_pos, GetBit(buf, i));
            }
        }

        // Reads bits at the position into buf, from its first bit.
        internal void Read(byte[] buf, int bits)
        {
            for (int i = 0; i < bits; ++i, ++m_pos)
            {
                SetBit(buf, i, GetBit(m_buf, m_pos));
            }
        }

        // Clears from the position to the end of the last byte.
        internal void ZeroFill()
        {
            for (; m_pos < m_buf.Length << 3; ++m_pos)
            {
                SetBit(m_buf, m_pos, false);
            }
        }

        internal byte[] GetBuffer()
        {
            return m_buf;
        }

        // Writes a field at its start position, the one rule for key data and validation data.
        internal void WriteField(DataField df, byte[] buf)
        {
            // Writes at the field's start position inside this buffer.
            SeekFromBeginning(df.StartPos);

            int bufLenInBits = buf.Length << 3;
            // Longer input is cut to the field size. Shorter input is padded with zero bits. For
            // example, a 40-bit field given 3 bytes gets 24 data bits and then 16 zero bits.
            if (bufLenInBits >= df.Size)
            {
                Write(buf, df.Size);
            }
            else
            {
                int remBits = df.Size - bufLenInBits;
                byte[] fillerBuf = new byte[(remBits + 7) >> 3];

                Write(buf, bufLenInBits);
                Write(fillerBuf, remBits);
            }
        }
        #endregion

        #region Private Methods
        private static bool GetBit(byte[] buf, int index)
        {
            return (buf[index >> 3] & (0x80 >> (index & 7))) != 0;
        }

        private static void SetBit(byte[] buf, int index, bool bit)
        {
            int mask = 0x80 >> (index & 7);
            buf[index >> 3] = (byte)(bit ? buf[index >> 3] | mask : buf[index >> 3] & ~mask);
        }
        #endregion

        #region Private Variables
        private byte[] m_buf;
        private int m_pos;
        #endregion
    }
}
