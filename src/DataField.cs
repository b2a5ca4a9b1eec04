/*
 * Records a field's type, its start as a bit offset into the data or validation bits, and its
 * width in bits, all fixed by the constructor. BitBuffer.WriteField seeks to StartPos and writes
 * Size bits; in the tests, 9-bit Serial after 8-bit Product starts at 8.
 */
namespace NorreLin
{
    // DataField: where a field sits in a key's data or validation bits, and how it is read.
    internal class DataField
    {
        internal DataField(LicenseKeyFieldType type, int startPos, int size)
        {
            m_type = type;
            m_startPos = startPos;
            m_size = size;
        }

        #region Internal Properties
        internal LicenseKeyFieldType Type
        {
            get
            {
                return m_type;
            }
        }

        internal int StartPos
        {
            get
            {
                return m_startPos;
            }
        }

        internal int Size
        {
            get
            {
                return m_size;
            }
        }
        #endregion

        #region Private Variables
        private LicenseKeyFieldType m_type;
        private int m_startPos;
        private int m_size;
        #endregion
    }
}
