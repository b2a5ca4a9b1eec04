/*
 * Describes how license keys are laid out and checks them against a signature. LicenseKeyTemplate
 * holds the key's text shape (groups, characters per group, separator, header, footer, character
 * encoding), its bit-positioned data and validation fields, the signature size and a signing key
 * pair, and can round-trip all of this through XML. LicenseKeyValidator takes a template, strips
 * the text decoration from a key string, decodes the rest into a bit buffer, then verifies the
 * signature over the data bits plus caller-supplied validation bits. Calls must run in order:
 * template, then key, then validation data, then IsLicenseKeyValid or QueryLicenseKeyData. The
 * validator reads the template's internal field lists and public key store directly.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Text;
using System.Xml;


namespace NorreLin
{
    #region Public Enumerations
    /// <summary>
    /// SetLicenseKey uses the numeric values 5 and 6 as bits per key character, so changing them
    /// changes how many bits a decoded key is taken to hold.
    /// </summary>
    public enum LicenseKeyEncoding
    {
        None = 0,
        Base32X = 5,
        Base64 = 6
    }

    public enum LicenseKeyFieldType
    {
        Raw = 0,
        Integer = 1,
        String = 2
    }

    public enum LicenseKeyStatus
    {
        Success = 0,
        GenericError = 1,
        OutOfMemory = 2,
        FieldNotFound = 3,
        BufferTooSmall = 4,
        InvalidXml = 5,
        InvalidLicenseKey = 6,
        InvalidKeyEncoding = 7,
        InvalidParameter = 8,
        InvalidSignatureSize = 9,
        UnsupportedVersion = 10
    }
    #endregion

    // LicenseKeyTemplate  
    public class LicenseKeyTemplate
    {
        public LicenseKeyTemplate()
        {
        }

        #region Public Methods, Properties and Variables
        /// <summary>
        /// Only 1 is accepted. An unset template reads 0, which SaveXml leaves out.
        /// </summary>
        public int Version
        {
            get
            {
                return m_version;
            }

            set
            {
                if (value != 1)
                {
                    throw new Exception("Unsupported version.");
                }

                m_version = value;
            }
        }

        public int NumberOfGroups
        {
            get
            {
                return m_numberOfGroups;
            }

            set
            {
                if (value <= 0)
                {
                    throw new Exception("Invalid parameter");
                }

                m_numberOfGroups = value;
            }
        }

        public int CharactersPerGroup
        {
            get
            {
                return m_charactersPerGroup;
            }

            set
            {
                if (value <= 0)
                {
                    throw new Exception("Invalid parameter");
                }

                m_charactersPerGroup = value;
            }
        }

        public LicenseKeyEncoding KeyEncoding
        {
            get
            {
                return m_keyEncoding;
            }

            set
            {
                m_keyEncoding = value;
            }
        }

        /// <summary>
        /// SetLicenseKey removes GroupSeparator.Length characters between groups without checking
        /// what they are.
        /// </summary>
        public string GroupSeparator
        {
            get
            {
                return m_groupSeparator;
            }

            set
            {
                m_groupSeparator = value;
            }
        }

        /// <summary>
        /// Shares its field with KeyEncoding. This is the name that m_xmlProperties saves and
        /// loads.
        /// </summary>
        public LicenseKeyEncoding Encoding
        {
            get
            {
                return m_keyEncoding;
            }

            set
            {
                m_keyEncoding = value;
            }
        }

        /// <summary>
        /// SetLicenseKey uses only the length of Header, not its text, when stripping it from the
        /// start of a key.
        /// </summary>
        public string Header
        {
            get
            {
                return m_keyHeader;
            }

            set
            {
                m_keyHeader = value;
            }
        }

        public string Footer
        {
            get
            {
                return m_keyFooter;
            }

            set
            {
                m_keyFooter = value;
            }
        }

        
        #endregion

        #region Public Methods, Properties and Variables: License Key Data + Signing Key Access
        /// <summary>
        /// This is the number of key bits holding data. The signature is read right after these
        /// bits, and they also form the first part of the signed digest.
        /// </summary>
        public int DataSize
        {
            get
            {
                return m_keyDataSize;
            }

            set
            {
                m_keyDataSize = value;
            }
        }

        public void AddDataField(string fieldName, LicenseKeyFieldType fieldType, int fieldBitSize)
        {
            AddDataField(fieldName, fieldType, fieldBitSize, -1);
        }

        public void AddDataField(string fieldName, LicenseKeyFieldType fieldType, int fieldBitSize, int startPos)
        {
            startPos = ResolveStartPos(dataFields, startPos);
            dataFields.Add(fieldName, new DataField(fieldType, startPos, fieldBitSize));
        }

        public bool EnumDataFields(int enumHandle, out string fieldName, out LicenseKeyFieldType fieldType, out int fieldSize, out int startPos)
        {
            return EnumFields(dataFields, enumHandle, out fieldName, out fieldType, out fieldSize, out startPos);
        }

        /// <summary>
        /// Sizes the validator's validation bit buffer and the second part of the digest, in bits.
        /// </summary>
        public int ValidationDataSize
        {
            get
            {
                return m_keyValidationDataSize;
            }

            set
            {
                m_keyValidationDataSize = value;
            }
        }

        public void AddValidationField(string fieldName, LicenseKeyFieldType fieldType, int fieldBitSize)
        {
            AddValidationField(fieldName, fieldType, fieldBitSize, -1);
        }

        public void AddValidationField(string fieldName, LicenseKeyFieldType fieldType, int fieldBitSize, int startPos)
        {
            startPos = ResolveStartPos(validationFields, startPos);
            validationFields.Add(fieldName, new DataField(fieldType, startPos, fieldBitSize));
        }

        public bool EnumValidationFields(int enumHandle, out string fieldName, out LicenseKeyFieldType fieldType, out int fieldSize, out int startPos)
        {
            return EnumFields(validationFields, enumHandle, out fieldName, out fieldType, out fieldSize, out startPos);
        }

        /// <summary>
        /// A size from 76 to 322 picks an algorithm and a half digest length, and the upper bound
        /// of each band is exactly twice its half length. For example, 100 falls in the first band,
        /// giving Size128 and 54, and 146 gives Size192 and 73 (146 = 2 × 73).
        /// </summary>
        public int SignatureSize
        {
            get
            {
                return m_sigBits;
            }

            set
            {
                if (value < 76 || value > 322)
                {
                    throw new Exception("Invalid Signature Size.");
                }

                m_sigBits = value;

                if (m_sigBits <= 108)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size128;
                    m_sigHalfDigestLength = 54;
                }
                else if (m_sigBits <= 146)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size192;
                    m_sigHalfDigestLength = 73;
                }
                else if (m_sigBits <= 158)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size216;
                    m_sigHalfDigestLength = 79;
                }
                else if (m_sigBits <= 182)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size248;
                    m_sigHalfDigestLength = 91;
                }
                else if (m_sigBits <= 200)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size288;
                    m_sigHalfDigestLength = 100;
                }
                else if (m_sigBits <= 240)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size384;
                    m_sigHalfDigestLength = 120;
                }
                else if (m_sigBits <= 262)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size448;
                    m_sigHalfDigestLength = 131;
                }
                else if (m_sigBits <= 282)
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size512;
                    m_sigHalfDigestLength = 141;
                }
                else
                {
                    m_sigKeyDesc = KeyPairGenerator.SignatureAlgorithm.Size640;
                    m_sigHalfDigestLength = 161;
                }
            }
        }

        #endregion        

        #region Public Key Methods

        /// <summary>
        /// Adds to the current template rather than replacing it. A field name that is already
        /// present makes ListDictionary.Add throw ArgumentException, so loading twice into one
        /// instance fails.
        /// </summary>
        public void LoadXml(string xmlTemplate)
        {
            // Malformed XML throws here.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);
            XmlElement root = doc.DocumentElement;

            // Everything goes through the properties and Add...Field methods, SignatureSize before
            // the keys, so that their rules still hold.
            foreach (string name in m_xmlProperties)
            {
                if (root[name] != null)
                {
                    PropertyInfo property = GetType().GetProperty(name);
                    string text = root[name].InnerText;
                    // Enum properties are parsed from the names that SaveXml writes with ToString,
                    // and all other properties go through Convert.ChangeType.
                    property.SetValue(this, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text) : Convert.ChangeType(text, property.PropertyType));
                }
            }

            // Fields are added in document order. Each element needs Type, Size and StartPos; a
            // missing attribute reads as an empty string, which makes int.Parse or Enum.Parse
            // throw.
            foreach (XmlElement field in root.SelectNodes("DataField|ValidationField"))
            {
                LicenseKeyFieldType fieldType = (LicenseKeyFieldType)Enum.Parse(typeof(LicenseKeyFieldType), field.GetAttribute("Type"));
                int fieldSize = int.Parse(field.GetAttribute("Size"));
                int startPos = int.Parse(field.GetAttribute("StartPos"));
                if (field.Name == "DataField")
                {
                    AddDataField(field.GetAttribute("Name"), fieldType, fieldSize, startPos);
                }
                else
                {
                    AddValidationField(field.GetAttribute("Name"), fieldType, fieldSize, startPos);
                }
            }

            // The keys are initialised with m_sigKeyDesc, so they must come after SignatureSize
            // has been applied above.
            if (root["PublicKey"] != null)
            {
                SetPublicKey(root["PublicKey"].InnerText);
            }

            if (root["PrivateKey"] != null)
            {
                SetPrivateKey(root["PrivateKey"].InnerText);
            }
        }

        /// <summary>
        /// The private key is written only when savePrivateKey is true, so the default output
        /// carries only the public key.
        /// </summary>
        public string SaveXml(bool savePrivateKey)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("LicenseKeyTemplate"));

            // Unset values (null, 0 or None) are left out.
            foreach (string name in m_xmlProperties)
            {
                object value = GetType().GetProperty(name).GetValue(this);
                // A boxed int equals 0 only for an int, so unset sizes and Version are skipped. A
                // null string is skipped, but an empty one is written.
                if (value != null && !value.Equals(0) && !value.Equals(LicenseKeyEncoding.None))
                {
                    root.AppendChild(doc.CreateElement(name)).InnerText = value.ToString();
                }
            }

            AppendXmlFields(root, "DataField", dataFields);
            AppendXmlFields(root, "ValidationField", validationFields);

            byte[] key = GetPublicKey();
            if (key != null)
            {
                root.AppendChild(doc.CreateElement("PublicKey")).InnerText = Convert.ToBase64String(key);
            }

            key = savePrivateKey ? GetPrivateKey() : null;
            if (key != null)
            {
                root.AppendChild(doc.CreateElement("PrivateKey")).InnerText = Convert.ToBase64String(key);
            }

            return doc.OuterXml;
        }
        #endregion

        #region Public Methods Related to Signing and Cryptography
        /// <summary>
        /// The bytes are read with the algorithm that the current SignatureSize selected, so set
        /// the size first.
        /// </summary>
        public void SetPublicKey(byte[] keyBytes)
        {
            m_publicKey.Init(m_sigKeyDesc, keyBytes);
        }

        public void SetPublicKey(string base64Key)
        {
            m_publicKey.Init(m_sigKeyDesc, Convert.FromBase64String(base64Key));
        }

        public byte[] GetPublicKey()
        {
            byte[] buf;
            // SizeAny exports whatever the store holds. SaveXml writes a key only when this gives
            // a non-null array.
            m_publicKey.Init(KeyPairGenerator.SignatureAlgorithm.SizeAny, out buf);

            return buf;
        }

        public void SetPrivateKey(byte[] privateKey)
        {
            m_privateKey.Init(m_sigKeyDesc, privateKey);
        }

        public void SetPrivateKey(string base64Key)
        {
            m_privateKey.Init(m_sigKeyDesc, Convert.FromBase64String(base64Key));
        }

        public byte[] GetPrivateKey()
        {
            byte[] buf;
            m_privateKey.Init(KeyPairGenerator.SignatureAlgorithm.SizeAny, out buf);

            return buf;
        }

        /* 
         * Use this to generate a signing key pair.
         */
        public void GenerateSigningKeyPair()
        {
            // Fills both stores with the algorithm chosen by SignatureSize, replacing any keys
            // loaded before.
            KeyPairGenerator.GenerateKeyPair(m_sigKeyDesc, m_privateKey, m_publicKey);
        }

        internal PrivateKeyStore GetPrivateKeyStore()
        {
            return m_privateKey;
        }

        internal PublicKeyStore GetPublicKeyStore()
        {
            return m_publicKey;
        }

        /// <summary>
        /// Returns the half digest length chosen by SignatureSize.
        /// </summary>
        internal int GetSignatureHalfDigestLength()
        {
            return m_sigHalfDigestLength;
        }
        #endregion

        #region Private Methods
        // -1 places a field right after the furthest field already in the list, at bit 0 for the
        // first.
        private static int ResolveStartPos(ListDictionary fields, int startPos)
        {
            // For example, fields at 0 with size 8 and at 8 with size 16 put the next field at 24.
            // Taking the maximum rather than the last field's end keeps this right when explicit
            // positions were added out of order.
            if (startPos == -1)
            {
                startPos = 0;
                foreach (DataField df in fields.Values)
                {
                    startPos = Math.Max(startPos, df.StartPos + df.Size);
                }
            }

            return startPos;
        }

        // enumHandle counts from 0 in the order the fields were added; false past the last.
        private static bool EnumFields(ListDictionary fields, int enumHandle, out string fieldName, out LicenseKeyFieldType fieldType, out int fieldSize, out int startPos)
        {
            foreach (DictionaryEntry entry in fields)
            {
                // A negative handle never reaches 0, so it returns false like a handle past the
                // end. Each call walks the list from the start.
                if (enumHandle-- == 0)
                {
                    DataField df = (DataField)entry.Value;
                    fieldName = (string)entry.Key;
                    fieldType = df.Type;
                    fieldSize = df.Size;
                    startPos = df.StartPos;
                    return true;
                }
            }

            fieldName = null;
            fieldType = LicenseKeyFieldType.Raw;
            fieldSize = 0;
            startPos = 0;
            return false;
        }

        /// <summary>
        /// StartPos is always written, so LoadXml restores the exact positions instead of
        /// recomputing them with -1.
        /// </summary>
        private static void AppendXmlFields(XmlElement root, string elementName, ListDictionary fields)
        {
            foreach (DictionaryEntry entry in fields)
            {
                DataField df = (DataField)entry.Value;
                XmlElement field = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement(elementName));
                field.SetAttribute("Name", (string)entry.Key);
                field.SetAttribute("Type", df.Type.ToString());
                field.SetAttribute("Size", df.Size.ToString());
                field.SetAttribute("StartPos", df.StartPos.ToString());
            }
        }
        #endregion

        #region Private Variables
        private int m_version;
        private int m_numberOfGroups;
        private int m_charactersPerGroup;
        private LicenseKeyEncoding m_keyEncoding;
        private string m_groupSeparator;
        private string m_keyHeader;
        private string m_keyFooter;
        private int m_keyDataSize;
        private int m_keyValidationDataSize;
        private int m_sigBits;

        /// <summary>
        /// The validator indexes these lists by field name. ListDictionary keeps insertion order,
        /// which EnumFields and SaveXml rely on.
        /// </summary>
        internal ListDictionary dataFields = new ListDictionary();
        internal ListDictionary validationFields = new ListDictionary();

        private PublicKeyStore m_publicKey = new PublicKeyStore();
        private PrivateKeyStore m_privateKey = new PrivateKeyStore();
        /// <summary>
        /// Set only by the SignatureSize setter, so both stay at their zero defaults until a size
        /// is assigned.
        /// </summary>
        private KeyPairGenerator.SignatureAlgorithm m_sigKeyDesc;
        private int m_sigHalfDigestLength;

        // The settings kept in XML, in the order they are saved and set back.
        private static readonly string[] m_xmlProperties = { "Version", "NumberOfGroups", "CharactersPerGroup", "Encoding", "GroupSeparator", "Header", "Footer", "DataSize", "ValidationDataSize", "SignatureSize" };
        #endregion
    }

    // -------------------------------------------------------------

    // LicenseKeyValidator
    public class LicenseKeyValidator
    {
        public LicenseKeyValidator()
        {
        }

        // Convenience Constructors
        public LicenseKeyValidator(LicenseKeyTemplate licenseKeyTemplate)
            : this(licenseKeyTemplate, null)
        {
        }

        /// <summary>
        /// A null key only stores the template, leaving SetLicenseKey to be called later.
        /// </summary>
        public LicenseKeyValidator(LicenseKeyTemplate _licenseKeyTemplate, string _licenseKey)
        {
            SetLicenseKeyTemplate(_licenseKeyTemplate);
            if (_licenseKey != null)
            {
                SetLicenseKey(_licenseKey);
            }
        }

        #region Public Methods, Properties and Variables
        /// <summary>
        /// Replaces the validation buffer with an empty one sized from the template, so any
        /// validation data set earlier is discarded and must be set again.
        /// </summary>
        public void SetLicenseKeyTemplate(LicenseKeyTemplate templ)
        {
            if (templ == null)
            {
                throw new Exception();
            }

            m_licenseKeyTemplate = templ;

            m_keyValidationData = new BitBuffer();
            m_keyValidationData.Init(m_licenseKeyTemplate.ValidationDataSize);            
        }

        /// <summary>
        /// Needs the template already set, since the default constructor leaves it null.
        /// </summary>
        public void SetLicenseKey(string key)
        {            
            string keyCopy = key;
            if (m_licenseKeyTemplate.Header != null && m_licenseKeyTemplate.Header.Length > 0)
            {
                // Removes the header plus two more characters. For example, a 3-character header
                // strips the first 5 characters.
                keyCopy = keyCopy.Remove(0, m_licenseKeyTemplate.Header.Length + 2);
            }

            if (m_licenseKeyTemplate.Footer != null && m_licenseKeyTemplate.Footer.Length > 0)
            {
                keyCopy = keyCopy.Remove(keyCopy.Length - m_licenseKeyTemplate.Footer.Length - 2, m_licenseKeyTemplate.Footer.Length + 2);
            }

            int i = 0;
            int j = 0;
            // Runs NumberOfGroups - 1 times. Each removal shifts the next group back to j, so j
            // advances by one group length. For example, "ABCD-EFGH-IJKL" with 4 characters per
            // group loses index 4, then index 8, giving "ABCDEFGHIJKL".
            for (; i < m_licenseKeyTemplate.NumberOfGroups - 1; ++i)
            {
                j += m_licenseKeyTemplate.CharactersPerGroup;
                keyCopy = keyCopy.Remove(j, m_licenseKeyTemplate.GroupSeparator.Length);
            }
                        
            m_licenseKeyData = new BitBuffer();
            switch (m_licenseKeyTemplate.KeyEncoding)
            {
                case LicenseKeyEncoding.Base32X:
                    byte[] buf = Base32Decoder.BufFromKey(keyCopy, 0, keyCopy.Length);
                    // The multiply-and-mask expression is the well-known byte bit reversal,
                    // applied only to the final decoded byte.
                    buf[buf.Length - 1] = (byte)(((buf[buf.Length - 1] * 0x0802UL & 0x22110UL) | (buf[buf.Length - 1] * 0x8020UL & 0x88440UL)) * 0x10101UL >> 16);
                    // The bit length is bits per character times total characters. For example,
                    // Base32X with 5 groups of 5 characters gives 5 × 5 × 5 = 125 bits.
                    m_licenseKeyData.Init(buf, (int)m_licenseKeyTemplate.KeyEncoding * m_licenseKeyTemplate.CharactersPerGroup * m_licenseKeyTemplate.NumberOfGroups);
                    break;
                case LicenseKeyEncoding.Base64:
                    m_licenseKeyData.Init(Convert.FromBase64String(keyCopy), (int)m_licenseKeyTemplate.KeyEncoding * m_licenseKeyTemplate.CharactersPerGroup * m_licenseKeyTemplate.NumberOfGroups);
                    break;
                default:
                    // None and any other encoding value throw, leaving m_licenseKeyData as a new
                    // buffer that was never initialised.
                    throw new Exception();
            }
        }

        public void SetValidationData(string fieldName, byte[] buf)
        {
            // An unknown name yields null from the ListDictionary indexer, and that null reaches
            // WriteField. Values for several fields accumulate in the same buffer.
            DataField df = (DataField)m_licenseKeyTemplate.validationFields[fieldName];

            m_keyValidationData.WriteField(df, buf);
        }

        /// <summary>
        /// Packs the integer big-endian. For example, 0x01020304 becomes bytes 01 02 03 04.
        /// </summary>
        public void SetValidationData(string fieldName, int data)
        {
            byte[] buf = new byte[4];

            buf[0] = (byte)(data >> 24);
            buf[1] = (byte)((data >> 16) & 0xFF);
            buf[2] = (byte)((data >> 8) & 0xFF);
            buf[3] = (byte)(data & 0xFF);

            SetValidationData(fieldName, buf);
        }

        public void SetValidationData(string fieldName, string data)
        {
            // Characters outside ASCII take more than one UTF-8 byte, so the byte count can exceed
            // the string length.
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);

            SetValidationData(fieldName, buf);
        }

        // Validation Method
        public bool IsLicenseKeyValid()
        {
            // Needs SetLicenseKey and all validation data set first, because the digest is built
            // from both buffers.
            SignatureVerifier verifier = new SignatureVerifier();

            byte[] digest = BuildDigest(m_licenseKeyData);

            // Rounds the bit count up to whole bytes. For example, 100 bits need (100 + 7) >> 3 =
            // 13 bytes.
            byte[] sigFromKey = new byte[(m_licenseKeyTemplate.SignatureSize + 7) >> 3];

            // The signature is stored immediately after the DataSize data bits.
            m_licenseKeyData.SeekFromBeginning(m_licenseKeyTemplate.DataSize);                        
            m_licenseKeyData.Read(sigFromKey, m_licenseKeyTemplate.SignatureSize);

            BitBuffer sigFromKeyBuffer = new BitBuffer();
            sigFromKeyBuffer.Init(sigFromKey, m_licenseKeyTemplate.SignatureSize);

            // Seeking to the end of the signature makes ZeroFill start at the first bit past it.
            sigFromKeyBuffer.SeekFromBeginning(m_licenseKeyTemplate.SignatureSize);
            sigFromKeyBuffer.ZeroFill();

            // The signature drops the bits by which it falls short of twice the half digest length.
            // For example, size 100 with half length 54 is below 108, so 8 bits are dropped.
            if (m_licenseKeyTemplate.SignatureSize < m_licenseKeyTemplate.GetSignatureHalfDigestLength() << 1)
            {
                verifier.DecrementBitIndex((uint)((m_licenseKeyTemplate.GetSignatureHalfDigestLength() << 1) - m_licenseKeyTemplate.SignatureSize));
            }
            else
            {
                // Given the SignatureSize bands, this branch is reached only when the size equals
                // twice the half length, for example 108 with 54.
                verifier.DecrementBitIndex(0);
            }

            verifier.SetPublicKey(m_licenseKeyTemplate.GetPublicKeyStore());
            // The public key store is shared with the template, not copied, so later key changes
            // on the template affect this validator.
            return verifier.Verify(digest, sigFromKeyBuffer.GetBuffer(), (uint)m_licenseKeyTemplate.SignatureSize);
        }

        // The signed block: data bits, then validation bits, zero-padded to whole bytes.
        internal byte[] BuildDigest(BitBuffer licenseKeyData)
        {
            BitBuffer digestBlock = new BitBuffer();
            // Rounds the total to a multiple of 8 bits. For example, 100 + 20 gives 120, while 100
            // + 21 gives 128.
            digestBlock.Init((m_licenseKeyTemplate.DataSize + m_licenseKeyTemplate.ValidationDataSize + 7) >> 3 << 3);
            digestBlock.Rewind();

            // DataBlock + ValidationBlock
            if (m_licenseKeyTemplate.DataSize > 0)
            {
                // Takes the first DataSize bits of the decoded key, which are the data bits placed
                // before the signature.
                digestBlock.Write(licenseKeyData.GetBuffer(), m_licenseKeyTemplate.DataSize);
            }

            if (m_licenseKeyTemplate.ValidationDataSize > 0)
            {
                digestBlock.Write(m_keyValidationData.GetBuffer(), m_licenseKeyTemplate.ValidationDataSize);
            }

            return digestBlock.GetBuffer();
        }

        // Access Data fields from KeyData
        public byte[] QueryLicenseKeyData(string fieldName)
        {
            DataField df = (DataField)m_licenseKeyTemplate.dataFields[fieldName];

            // Rounds the field up to whole bytes. For example, a 12-bit field returns 2 bytes.
            byte[] data = new byte[(df.Size + 7) >> 3];

            // An unknown field name gives null from the ListDictionary indexer and throws before
            // reaching here. The read moves the shared key buffer's position.
            m_licenseKeyData.SeekFromBeginning(df.StartPos);
            m_licenseKeyData.Read(data, df.Size);

            return data;
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Created anew by each SetLicenseKey call. It is read by both digest building and field
        /// queries, which seek within it.
        /// </summary>
        private BitBuffer m_licenseKeyData;
        /// <summary>
        /// Created by SetLicenseKeyTemplate with ValidationDataSize bits and written through the
        /// SetValidationData overloads.
        /// </summary>
        private BitBuffer m_keyValidationData;
        private LicenseKeyTemplate m_licenseKeyTemplate;
        #endregion
    }
}

// -------------------------------------------------------------

internal delegate uint IntegerArrayCombiner(uint[] input, uint inputLength, uint[] output, uint outputLength);
