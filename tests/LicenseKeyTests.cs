/*
 * Round-trips keys through generator and validator with xUnit. MakeTemplate gives a fresh template
 * without a key pair, so each test generates or loads one itself. MakeKey signs fixed Product and
 * Serial values with a chosen email, and Validate binds a key and an email to a new validator. The
 * cases cover both encodings, tampering, moving keys as bytes, Base64 and XML, rejected settings,
 * and field enumeration.
 */
using System;
using System.Text;
using NorreLin;
using Xunit;

public class LicenseKeyTests
{
    // Base32X, 5 groups of 5: 17 data bits and a 108-bit signature fill all 125 bits.
    private static LicenseKeyTemplate MakeTemplate()
    {
        LicenseKeyTemplate template = new LicenseKeyTemplate();
        template.Version = 1;
        template.KeyEncoding = LicenseKeyEncoding.Base32X;
        template.NumberOfGroups = 5;
        template.CharactersPerGroup = 5;
        template.GroupSeparator = "-";
        template.Header = "BEGIN";
        template.Footer = "END";
        template.SignatureSize = 108;
        template.DataSize = 17;
        template.AddDataField("Product", LicenseKeyFieldType.Integer, 8);
        template.AddDataField("Serial", LicenseKeyFieldType.Raw, 9);
        template.ValidationDataSize = 80;
        template.AddValidationField("Email", LicenseKeyFieldType.String, 80);
        return template;
    }

    private static string MakeKey(LicenseKeyTemplate template, string email)
    {
        LicenseKeyGenerator generator = new LicenseKeyGenerator(template);
        generator.SetKeyData("Product", new byte[] { 0xA5 });
        // Serial is 9 bits, taking 0x81 and the top bit of 0x80, so reading it back gives the same
        // two bytes.
        generator.SetKeyData("Serial", new byte[] { 0x81, 0x80 });
        generator.SetValidationData("Email", email);
        return generator.GenerateLicenseKey();
    }

    private static LicenseKeyValidator Validate(LicenseKeyTemplate template, string key, string email)
    {
        LicenseKeyValidator validator = new LicenseKeyValidator(template, key);
        validator.SetValidationData("Email", email);
        return validator;
    }

    [Fact]
    public void Base32XKeyValidatesAndGivesItsFieldsBack()
    {
        LicenseKeyTemplate template = MakeTemplate();
        template.GenerateSigningKeyPair();
        string key = MakeKey(template, "a@b.example");

        // Checks the header line, five groups of five joined by "-", and the footer, all split by
        // CRLF.
        Assert.Matches("^BEGIN\r\n([A-Z2-9]{5}-){4}[A-Z2-9]{5}\r\nEND$", key);
        LicenseKeyValidator validator = Validate(template, key, "a@b.example");
        Assert.True(validator.IsLicenseKeyValid());
        Assert.Equal(new byte[] { 0xA5 }, validator.QueryLicenseKeyData("Product"));
        Assert.Equal(new byte[] { 0x81, 0x80 }, validator.QueryLicenseKeyData("Serial"));
    }

    [Fact]
    public void ChangedKeyOrOtherValidationDataFails()
    {
        LicenseKeyTemplate template = MakeTemplate();
        template.GenerateSigningKeyPair();
        string key = MakeKey(template, "a@b.example");

        // The key is unchanged; only the email that enters the digest differs.
        Assert.False(Validate(template, key, "c@d.example").IsLicenseKeyValid());
        // Index 7 is the first key character after "BEGIN\r\n", which holds data bits. Length - 6
        // is the last one before "\r\nEND", which holds the signature's final bits.
        foreach (int i in new int[] { 7, key.Length - 6 })
        {
            // Swapping in 'A', or 'B' when the character is already 'A', always gives a different
            // character that is still in the alphabet.
            string changed = key.Remove(i, 1).Insert(i, key[i] == 'A' ? "B" : "A");
            Assert.False(Validate(template, changed, "a@b.example").IsLicenseKeyValid());
        }
    }

    [Fact]
    public void Base64KeyWithShortSignatureValidates()
    {
        // A 100-bit signature with half length 54 drops 8 bits; 4 groups of 8 hold 192 bits.
        LicenseKeyTemplate template = new LicenseKeyTemplate();
        template.KeyEncoding = LicenseKeyEncoding.Base64;
        template.NumberOfGroups = 4;
        template.CharactersPerGroup = 8;
        template.GroupSeparator = "-";
        template.SignatureSize = 100;
        template.DataSize = 40;
        // 40 data bits plus 100 signature bits fit in the 192 bits of 4 groups of 8 Base64
        // characters.
        template.AddDataField("Expiry", LicenseKeyFieldType.Raw, 40, 0);
        template.ValidationDataSize = 32;
        template.AddValidationField("Machine", LicenseKeyFieldType.Integer, 32);
        template.GenerateSigningKeyPair();

        LicenseKeyGenerator generator = new LicenseKeyGenerator(template);
        // "2030" is 32 bits in a 40-bit field, so 8 zero bits are padded; the read-back below is
        // therefore "2030\0".
        generator.SetKeyData("Expiry", Encoding.ASCII.GetBytes("2030"));
        generator.SetValidationData("Machine", 123456);
        LicenseKeyValidator validator = new LicenseKeyValidator(template, generator.GenerateLicenseKey());
        validator.SetValidationData("Machine", 123456);

        Assert.True(validator.IsLicenseKeyValid());
        Assert.Equal(Encoding.ASCII.GetBytes("2030\0"), validator.QueryLicenseKeyData("Expiry"));
    }

    [Fact]
    public void KeysSetAsBytesAndBase64OnFreshTemplateWork()
    {
        LicenseKeyTemplate original = MakeTemplate();
        original.GenerateSigningKeyPair();
        LicenseKeyTemplate copy = MakeTemplate();
        // The copy is built with the same SignatureSize, so the key bytes are read in the widths
        // they were written in.
        copy.SetPublicKey(original.GetPublicKey());
        copy.SetPrivateKey(Convert.ToBase64String(original.GetPrivateKey()));

        string key = MakeKey(copy, "a@b.example");
        // Both templates hold the same pair, so a key signed by the copy passes on either.
        Assert.True(Validate(original, key, "a@b.example").IsLicenseKeyValid());
        Assert.True(Validate(copy, key, "a@b.example").IsLicenseKeyValid());
    }

    [Fact]
    public void TemplateRejectsInvalidSettings()
    {
        LicenseKeyTemplate template = MakeTemplate();
        Assert.ThrowsAny<Exception>(() => template.Version = 2);
        Assert.ThrowsAny<Exception>(() => template.NumberOfGroups = 0);
        Assert.ThrowsAny<Exception>(() => template.CharactersPerGroup = 0);
        Assert.ThrowsAny<Exception>(() => template.SignatureSize = 75);
        Assert.ThrowsAny<Exception>(() => template.SignatureSize = 323);
        // Adding a field whose name is already used is rejected.
        Assert.ThrowsAny<Exception>(() => template.AddDataField("Product", LicenseKeyFieldType.Raw, 1));
        Assert.ThrowsAny<Exception>(() => template.LoadXml("<LicenseKeyTemplate>"));
        // '1' is not in the Base32X alphabet, so parsing the key in the constructor throws.
        Assert.ThrowsAny<Exception>(() => new LicenseKeyValidator(template, "BEGIN\r\nAAAAA-AAAAA-AAAAA-AAAAA-AAAA1\r\nEND"));
        // 18 + 108 = 126 bits exceeds the 125 the key holds, so generation throws.
        template.DataSize = 18;
        Assert.ThrowsAny<Exception>(() => new LicenseKeyGenerator(template).GenerateLicenseKey());
        template.KeyEncoding = LicenseKeyEncoding.None;
        // With no encoding, the validator cannot decode the key.
        Assert.ThrowsAny<Exception>(() => new LicenseKeyValidator(template, "BEGIN\r\nAAAAA-AAAAA-AAAAA-AAAAA-AAAAA\r\nEND"));
    }

    [Fact]
    public void TemplateSavedAsXmlValidatesAndMakesKeys()
    {
        LicenseKeyTemplate original = MakeTemplate();
        original.GenerateSigningKeyPair();
        string xml = original.SaveXml(false);
        // The public-only XML has no private key, yet it is enough to validate and read fields.
        Assert.DoesNotContain("PrivateKey", xml);

        LicenseKeyTemplate validating = new LicenseKeyTemplate();
        validating.LoadXml(xml);
        LicenseKeyValidator validator = Validate(validating, MakeKey(original, "a@b.example"), "a@b.example");
        Assert.True(validator.IsLicenseKeyValid());
        Assert.Equal(new byte[] { 0x81, 0x80 }, validator.QueryLicenseKeyData("Serial"));

        LicenseKeyTemplate signing = new LicenseKeyTemplate();
        // XML saved with the private key lets the loaded template sign keys the original accepts.
        signing.LoadXml(original.SaveXml(true));
        Assert.True(Validate(original, MakeKey(signing, "a@b.example"), "a@b.example").IsLicenseKeyValid());
    }

    [Fact]
    public void FieldsEnumerateInOrderWithResolvedStart()
    {
        LicenseKeyTemplate template = MakeTemplate();
        string name;
        LicenseKeyFieldType type;
        int size, start;

        Assert.True(template.EnumDataFields(1, out name, out type, out size, out start));
        // Serial's start is resolved to 8, right after Product's 8 bits.
        Assert.Equal(("Serial", LicenseKeyFieldType.Raw, 9, 8), (name, type, size, start));
        // Index 2 is past the last data field, so enumeration returns false.
        Assert.False(template.EnumDataFields(2, out name, out type, out size, out start));
        Assert.True(template.EnumValidationFields(0, out name, out type, out size, out start));
        // Validation fields count from their own bit 0, apart from the data fields.
        Assert.Equal(("Email", LicenseKeyFieldType.String, 80, 0), (name, type, size, start));
        Assert.False(template.EnumValidationFields(1, out name, out type, out size, out start));
    }
}
