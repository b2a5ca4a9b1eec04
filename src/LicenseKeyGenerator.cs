/*
 * Turns field values into a signed key string. Key data goes into a zero-filled bit buffer, and
 * validation data goes into an inner validator, whose digest over both is what gets signed. Only
 * the data bits and the signature are placed in the key, so the validating side must supply the
 * same validation data to rebuild that digest. The bits are then encoded and split into groups
 * between an optional header and footer.
 */
using System;
using System.Text;

namespace NorreLin
{
    // LicenseKeyGenerator: the validator's mirror, signing data into a key with the template's
    // private key.
    public class LicenseKeyGenerator
    {
        public LicenseKeyGenerator(LicenseKeyTemplate licenseKeyTemplate)
        {
            // The validation data is packed by a validator, exactly as the validating side does.
            m_validator = new LicenseKeyValidator(licenseKeyTemplate);
            m_licenseKeyTemplate = licenseKeyTemplate;
            m_keyData = new BitBuffer();
            // DataSize bits rounded up to whole bytes, all zero, so a field never set reads back
            // as zero.
            m_keyData.Init(licenseKeyTemplate.DataSize);
        }

        #region Public Methods
        public void SetKeyData(string fieldName, byte[] buf)
        {
            // A buffer shorter than the field is padded with zero bits and a longer one is cut to
            // the field's first Size bits.
            m_keyData.WriteField((DataField)m_licenseKeyTemplate.dataFields[fieldName], buf);
        }

        public void SetValidationData(string fieldName, byte[] buf)
        {
            m_validator.SetValidationData(fieldName, buf);
        }

        public void SetValidationData(string fieldName, int data)
        {
            m_validator.SetValidationData(fieldName, data);
        }

        public void SetValidationData(string fieldName, string data)
        {
            m_validator.SetValidationData(fieldName, data);
        }

        // Key bits: data, then signature, then zero bits; encoded and laid out as SetLicenseKey
        // reads them.
        public string GenerateLicenseKey()
        {
            // The encoding's value serves as bits per character: Base32X with 5 groups of 5 gives
            // 5*5*5 = 125.
            int keyBits = (int)m_licenseKeyTemplate.KeyEncoding * m_licenseKeyTemplate.CharactersPerGroup * m_licenseKeyTemplate.NumberOfGroups;
            // For example, DataSize 18 with a 108-bit signature needs 126 bits and throws here.
            if (m_licenseKeyTemplate.DataSize + m_licenseKeyTemplate.SignatureSize > keyBits)
            {
                throw new Exception("Data and signature don't fit in the key.");
            }

            // Drops the same bits that IsLicenseKeyValid does.
            SignatureSigner signer = new SignatureSigner();
            // d = 2h - SignatureSize; with half length 54 and a 100-bit signature, 8 bits are
            // dropped from e.
            signer.DecrementBitIndex((uint)((m_licenseKeyTemplate.GetSignatureHalfDigestLength() << 1) - m_licenseKeyTemplate.SignatureSize));
            signer.SetPrivateKey(m_licenseKeyTemplate.GetPrivateKeyStore());
            byte[] signature = signer.Sign(m_validator.BuildDigest(m_keyData), (uint)m_licenseKeyTemplate.SignatureSize);

            BitBuffer keyData = new BitBuffer();
            keyData.Init(keyBits);
            // Data bits sit from bit 0 and the signature right after them at bit DataSize; any
            // bits beyond stay zero.
            keyData.Write(m_keyData.GetBuffer(), m_licenseKeyTemplate.DataSize);
            keyData.Write(signature, m_licenseKeyTemplate.SignatureSize);
            byte[] buf = keyData.GetBuffer();

            string key;
            switch (m_licenseKeyTemplate.KeyEncoding)
            {
                case LicenseKeyEncoding.Base32X:
                    // SetLicenseKey reverses the bits of the last byte back.
                    buf[buf.Length - 1] = (byte)(((buf[buf.Length - 1] * 0x0802UL & 0x22110UL) | (buf[buf.Length - 1] * 0x8020UL & 0x88440UL)) * 0x10101UL >> 16);
                    key = Base32Decoder.KeyFromBuf(buf, m_licenseKeyTemplate.CharactersPerGroup * m_licenseKeyTemplate.NumberOfGroups);
                    break;
                case LicenseKeyEncoding.Base64:
                    // The whole buffer is encoded; 192 bits are 24 bytes, giving 32 characters
                    // with no padding.
                    key = Convert.ToBase64String(buf);
                    break;
                default:
                    throw new Exception();
            }

            StringBuilder licenseKey = new StringBuilder();
            if (m_licenseKeyTemplate.Header != null && m_licenseKeyTemplate.Header.Length > 0)
            {
                licenseKey.Append(m_licenseKeyTemplate.Header + "\r\n");
            }

            for (int i = 0; i < m_licenseKeyTemplate.NumberOfGroups; ++i)
            {
                // The separator goes before every group but the first.
                licenseKey.Append(i > 0 ? m_licenseKeyTemplate.GroupSeparator : "");
                licenseKey.Append(key, i * m_licenseKeyTemplate.CharactersPerGroup, m_licenseKeyTemplate.CharactersPerGroup);
            }

            if (m_licenseKeyTemplate.Footer != null && m_licenseKeyTemplate.Footer.Length > 0)
            {
                licenseKey.Append("\r\n" + m_licenseKeyTemplate.Footer);
            }

            return licenseKey.ToString();
        }
        #endregion

        #region Private Variables
        private BitBuffer m_keyData;
        private LicenseKeyValidator m_validator;
        private LicenseKeyTemplate m_licenseKeyTemplate;
        #endregion
    }
}
