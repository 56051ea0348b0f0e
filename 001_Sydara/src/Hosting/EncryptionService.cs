using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Sydara.Hosting;

/// <summary>
/// Reversible encryption of stored secrets (SMTP passwords): AES-GCM with a key derived from the
/// setting "Encryption:Key"; the text form is base64 of nonce, tag and cipher text.
/// </summary>
public sealed class EncryptionService(IConfiguration configuration)
{
	private byte[] Key => SHA256.HashData(Encoding.UTF8.GetBytes(
		configuration["Encryption:Key"] ?? throw new InvalidOperationException("Encryption:Key is not set.")));

	public string Encrypt(string plain)
	{
		var data = Encoding.UTF8.GetBytes(plain ?? "");
		var blob = new byte[12 + 16 + data.Length];
		var nonce = blob.AsSpan(0, 12);
		RandomNumberGenerator.Fill(nonce);
		using var aes = new AesGcm(Key, 16);
		aes.Encrypt(nonce, data, blob.AsSpan(28), blob.AsSpan(12, 16));
		return Convert.ToBase64String(blob);
	}

	/// <summary>
	/// Returns "" when the text is not something this key encrypted.
	/// </summary>
	public string Decrypt(string cipher)
	{
		try
		{
			var blob = Convert.FromBase64String(cipher);
			var plain = new byte[blob.Length - 28];
			using var aes = new AesGcm(Key, 16);
			aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
			return Encoding.UTF8.GetString(plain);
		}
		catch (Exception ex) when (ex is FormatException or CryptographicException or OverflowException or ArgumentException)
		{
			return "";
		}
	}
}
