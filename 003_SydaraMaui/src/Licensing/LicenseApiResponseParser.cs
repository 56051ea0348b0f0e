/*
 * Decodes a base64 envelope of three pipe-separated fields (payload, signature, key), checks the
 * signature against the key carried in the same envelope, and turns the payload into a
 * LicenseInfo. Parse drives the flow, and one RSA instance is shared by every step, so the key
 * must be imported before verifying or decrypting. ImportPublicKey accepts several key encodings.
 * VerifyEncryptedData tries several byte views of the payload, each against four hash and padding
 * pairs. DecryptLicenseJson returns the JSON directly, or as base64-decoded text, or by undoing an
 * RSA private-key operation block by block.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Numerics;
using System.Text.Json;

namespace Sydara.Maui.Licensing;

internal static class LicenseApiResponseParser
{
    /// <summary>
    /// Case-insensitive matching lets both camelCase and PascalCase property names bind to
    /// LicenseInfo's positional parameters.
    /// </summary>
    private static readonly JsonSerializerOptions LicenseJson = new(JsonSerializerDefaults.General) { PropertyNameCaseInsensitive = true };

    public static LicenseInfo Parse(string base64Envelope)
    {
        var envelopeText = Encoding.UTF8.GetString(Convert.FromBase64String(base64Envelope.Trim()));
        // A limit of 3 splits only at the first two pipes, so a pipe inside the key stays in
        // parts[2]; for example "a|b|c|d" gives "a", "b" and "c|d".
        var parts = envelopeText.Split('|', 3);
        if (parts.Length != 3) throw new FormatException("Envelope must contain encrypted data, signature, and public key.");

        var encryptedData = parts[0].Trim();
        var signature = parts[1].Trim();
        var keyText = parts[2].Trim();

        using var rsa = RSA.Create();
        ImportPublicKey(rsa, keyText);
        // The same payload string is the signed data here and the decryption input below, so a
        // payload that passes verification is exactly the one that gets deserialized.
        if (!VerifyEncryptedData(rsa, encryptedData, signature))
            throw new CryptographicException("Response signature verification failed.");

        return JsonSerializer.Deserialize<LicenseInfo>(DecryptLicenseJson(rsa, encryptedData), LicenseJson)
            ?? throw new JsonException("Response JSON was empty.");
    }

    private static void ImportPublicKey(RSA rsa, string publicKeyBase64)
    {
        var keyBytes = Convert.FromBase64String(publicKeyBase64);
        var keyText = Encoding.UTF8.GetString(keyBytes).Trim();

        // PEM and XML are detected on the decoded text, and binary DER forms fall through to the
        // byte-based imports below.
        if (keyText.StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            rsa.ImportFromPem(keyText);
            return;
        }

        if (keyText.StartsWith("<RSAKeyValue", StringComparison.OrdinalIgnoreCase))
        {
            rsa.FromXmlString(keyText);
            return;
        }

        // Tried in order: SubjectPublicKeyInfo, then a bare PKCS#1 RSAPublicKey, and finally an
        // X.509 certificate. Loading the certificate throws if the bytes are not one either.
        if (TryImportPublicKey(rsa, keyBytes, static (r, b) => r.ImportSubjectPublicKeyInfo(b, out _))) return;
        if (TryImportPublicKey(rsa, keyBytes, static (r, b) => r.ImportRSAPublicKey(b, out _))) return;

        using var cert = X509CertificateLoader.LoadCertificate(keyBytes);
        using var certRsa = cert.GetRSAPublicKey()
            ?? throw new CryptographicException("key certificate does not contain an RSA key.");
        // Only the public parameters are copied, so rsa keeps the key after the certificate and
        // its key object are disposed.
        rsa.ImportParameters(certRsa.ExportParameters(false));
    }

    private static bool TryImportPublicKey(RSA rsa, byte[] keyBytes, Action<RSA, byte[]> import)
    {
        try
        {
            import(rsa, keyBytes);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static bool VerifyEncryptedData(RSA rsa, string encryptedData, string signatureText)
    {
        // An undecodable signature yields false, which Parse turns into a CryptographicException.
        if (!TryDecodeBase64(signatureText, out var signature)) return false;
        var utf8Data = Encoding.UTF8.GetBytes(encryptedData);
        // Three views of the payload are tried in order: its UTF-8 text as sent, its
        // base64-decoded bytes, and those decoded bytes read back as text and re-encoded as ASCII.
        if (VerifyData(rsa, utf8Data, signature)) return true;

        if (TryDecodeBase64(encryptedData, out var encryptedBytes))
        {
            if (VerifyData(rsa, encryptedBytes, signature)) return true;

            try
            {
                var base64Text = Encoding.UTF8.GetString(encryptedBytes);
                var ascii = Encoding.ASCII.GetBytes(base64Text);
                if (VerifyData(rsa, ascii, signature)) return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// The checks short-circuit from SHA-256 to SHA-1, with PKCS#1 v1.5 tried before PSS for each
    /// hash, and the first match returns true.
    /// </summary>
    private static bool VerifyData(RSA rsa, byte[] data, byte[] signature) =>
        rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        || rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
        || rsa.VerifyData(data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)
        || rsa.VerifyData(data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pss);

    private static string DecryptLicenseJson(RSA rsa, string encryptedData)
    {
        if (LooksLikeJson(encryptedData)) return encryptedData;

        // The UTF-8 decoder is built to throw on invalid bytes, so binary ciphertext is rejected
        // here instead of being turned into replacement characters.
        if (TryDecodeBase64(encryptedData, out var encryptedBytes) && TryGetUtf8(encryptedBytes, out var rawText) && LooksLikeJson(rawText))
            return rawText;

        if (TryDecryptWithPublicKey(rsa, encryptedData, out var publicKeyText))
            return publicKeyText;

        throw new CryptographicException("data could not be decrypted.");
    }

    private static bool TryDecryptWithPublicKey(RSA rsa, string encryptedData, out string rawText)
    {
        rawText = "";

        if (!TryDecodeBase64(encryptedData, out var encryptedBytes))
            return false;

        var parameters = rsa.ExportParameters(false);
        if (parameters.Modulus is null || parameters.Exponent is null || parameters.Modulus.Length == 0)
            return false;

        // The modulus length sets the block size; for example, a 2048-bit key gives 256 bytes, so
        // a 512-byte payload is two blocks and a 300-byte payload is rejected.
        var keySizeBytes = parameters.Modulus.Length;
        if (encryptedBytes.Length == 0 || encryptedBytes.Length % keySizeBytes != 0)
            return false;

        using var outputStream = new MemoryStream();

        // Each block is transformed and unpadded on its own, and the plaintexts are joined; one
        // block with bad padding fails the whole payload.
        for (var offset = 0; offset < encryptedBytes.Length; offset += keySizeBytes)
        {
            var block = encryptedBytes.AsSpan(offset, keySizeBytes).ToArray();
            var decrypted = PublicKeyTransform(block, parameters.Modulus, parameters.Exponent, keySizeBytes);

            var unpadded = RemovePkcs1Padding(decrypted);
            if (unpadded is null)
                return false;

            outputStream.Write(unpadded);
        }

        rawText = Encoding.UTF8.GetString(outputStream.ToArray());
        return LooksLikeJson(rawText);
    }

    private static byte[] PublicKeyTransform(byte[] block, byte[] modulus, byte[] exponent, int keySizeBytes)
    {
        var m = new BigInteger(block, isUnsigned: true, isBigEndian: true);
        var n = new BigInteger(modulus, isUnsigned: true, isBigEndian: true);
        var e = new BigInteger(exponent, isUnsigned: true, isBigEndian: true);

        // Computes block^e mod n with the public exponent, which reverses a raw private-key RSA
        // operation.
        var c = BigInteger.ModPow(m, e, n).ToByteArray(isUnsigned: true, isBigEndian: true);

        // ModPow drops leading zero bytes, so a 255-byte result for a 256-byte key is copied at
        // offset 1, and output[0] stays 0.
        if (c.Length == keySizeBytes)
            return c;

        var output = new byte[keySizeBytes];
        Buffer.BlockCopy(c, 0, output, keySizeBytes - c.Length, c.Length);
        return output;
    }

    private static byte[]? RemovePkcs1Padding(byte[] block)
    {
        // The block must start with 0x00 and then type 0x01 or 0x02, and must be at least 11 bytes
        // long, as the PKCS#1 v1.5 layout requires.
        if (block.Length < 11 || block[0] != 0x00 || (block[1] != 0x01 && block[1] != 0x02))
            return null;

        // The first zero after the type byte ends the padding; for example, 00 01 FF FF 00 7B
        // yields {0x7B}, and a separator in the last byte yields null.
        var separator = Array.IndexOf(block, (byte)0x00, 2);
        return separator >= 0 && separator + 1 < block.Length
            ? block[(separator + 1)..]
            : null;
    }

    private static bool TryDecodeBase64(string value, out byte[] bytes)
    {
        var trimmed = value.Trim();

        try
        {
            bytes = Convert.FromBase64String(trimmed);
            return true;
        }
        catch (FormatException)
        {
            // Maps the base64url alphabet back to standard base64 before a second attempt.
            var normalized = trimmed
                .Replace('-', '+')
                .Replace('_', '/');

            // Pads to a multiple of 4; a length of 6 gets (4 - 2) % 4 = 2 '=' characters, and a
            // length of 8 gets none.
            normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');

            try
            {
                bytes = Convert.FromBase64String(normalized);
                return true;
            }
            catch (FormatException)
            {
                bytes = [];
                return false;
            }
        }
    }

    private static bool TryGetUtf8(byte[] bytes, out string text)
    {
        try
        {
            text = new UTF8Encoding(false, true).GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = "";
            return false;
        }
    }

    private static bool LooksLikeJson(string value)
    {
        var trimmed = value.TrimStart();
        // Only the first non-whitespace character is checked, so this is a cheap guess and not a
        // JSON parse.
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }
}
