/*
 * Builds a Base32X template with a fresh key pair and signs a key holding Product and Seats, with
 * an email bound in as validation data. It then checks that key on a template loaded from the
 * public-only XML. Last, it gives the same validator a different email, which changes the signed
 * digest.
 */
using System;
using NorreLin;

// Program: makes a template and key pair, signs a key, and validates it on a template loaded
// from the public-only XML, as the validating side would get it.
public class Program
{
    public static void Main()
    {
        LicenseKeyTemplate template = new LicenseKeyTemplate();
        template.Version = 1;
        template.KeyEncoding = LicenseKeyEncoding.Base32X;
        // Five groups of five characters at 5 bits each give 125 key bits, which the 17 data bits
        // plus the 108-bit signature fill exactly.
        template.NumberOfGroups = 5;
        template.CharactersPerGroup = 5;
        template.GroupSeparator = "-";
        template.Header = "-----BEGIN LICENSE KEY-----";
        template.Footer = "-----END LICENSE KEY-----";
        template.SignatureSize = 108;
        template.DataSize = 17;
        template.AddDataField("Product", LicenseKeyFieldType.Integer, 8);
        template.AddDataField("Seats", LicenseKeyFieldType.Integer, 9);
        template.ValidationDataSize = 256;
        template.AddValidationField("Email", LicenseKeyFieldType.String, 256);
        template.GenerateSigningKeyPair();

        LicenseKeyGenerator generator = new LicenseKeyGenerator(template);
        generator.SetKeyData("Product", new byte[] { 7 });
        // Seats is 9 bits wide, so only the first 9 bits of 0x0C80 are stored; the 7 bits dropped
        // are zero anyway.
        generator.SetKeyData("Seats", new byte[] { 0x0C, 0x80 });
        generator.SetValidationData("Email", "user@example.com");
        string key = generator.GenerateLicenseKey();
        Console.WriteLine(key);

        LicenseKeyTemplate validatingTemplate = new LicenseKeyTemplate();
        validatingTemplate.LoadXml(template.SaveXml(false));
        LicenseKeyValidator validator = new LicenseKeyValidator(validatingTemplate, key);
        validator.SetValidationData("Email", "user@example.com");
        Console.WriteLine("user@example.com: " + validator.IsLicenseKeyValid());
        Console.WriteLine("Product: " + Convert.ToHexString(validator.QueryLicenseKeyData("Product")));
        Console.WriteLine("Seats: " + Convert.ToHexString(validator.QueryLicenseKeyData("Seats")));

        validator.SetValidationData("Email", "other@example.com");
        Console.WriteLine("other@example.com: " + validator.IsLicenseKeyValid());
    }
}
