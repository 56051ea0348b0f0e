/*
 * Keeps a JSON settings document in a file encrypted with AES-GCM. The 32-byte key is held in
 * SecureStorage, or derived by hashing the machine and user names when that store cannot be read
 * or written. Each load first moves any legacy document, from SecureStorage or from the plain
 * settings file, into the encrypted file, and removes the legacy entries and files once the
 * encrypted file exists. Load and save run under one lock and share a cached key. When a load
 * fails to decrypt, it retries with the machine-derived key and, if that works, saves the document
 * again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sydara.Desktop;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace Sydara.Maui.Desktop;

/// <summary>
/// Stores the desktop settings document as an AES-GCM encrypted file next to the desktop settings path.
/// The key is kept in SecureStorage; legacy settings (SecureStorage document or plain file) are migrated first.
/// </summary>
public sealed class MauiSecureStorageDesktopSettingsDocumentStore : IDesktopSettingsDocumentStore
{
    /// <summary>
    /// Appended to every SecureStorage key name and to the encrypted file name.
    /// </summary>
    private const string BuildScope = "release";

    /// <summary>
    /// Holds the Base64 text of the 32-byte AES key, read and written by GetOrCreateKey.
    /// </summary>
    private static readonly string KeyStorageKey = $"sydara.desktop.settings.aeskey.v2.{BuildScope}";
    /// <summary>
    /// Read once by migration and then removed by CleanupLegacy.
    /// </summary>
    private static readonly string LegacyDocumentKey = $"sydara.desktop.settings.document.v1.{BuildScope}";
    /// <summary>
    /// Never read here; CleanupLegacy only removes it.
    /// </summary>
    private static readonly string LegacyFileEncryptionKeyStorage = $"sydara.desktop.settings.crypto.v1.{BuildScope}";
    private static readonly JsonSerializerOptions JsonWrite = new()
    {
        WriteIndented = true
    };

    private static readonly string ScopedFileSuffix = $".{BuildScope}";

    private readonly ILogger<MauiSecureStorageDesktopSettingsDocumentStore> _log;
    private readonly string _encryptedPath;
    private readonly string _legacyPlainPath;
    /// <summary>
    /// Monitor locks are reentrant, so SaveRoot can be called from migration and recovery while
    /// LoadRoot already holds this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first encrypt or decrypt. TryRecoverWithMachineKey swaps it for one attempt
    /// and then restores it.
    /// </summary>
    private byte[]? _cachedKey;

    /// <summary>
    /// Blob layout is nonce (12 bytes), then tag (16 bytes), then ciphertext, so any valid blob has
    /// at least 28 bytes.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public MauiSecureStorageDesktopSettingsDocumentStore(ILogger<MauiSecureStorageDesktopSettingsDocumentStore> log)
    {
        _log = log;
        // The encrypted file sits in the same directory as the plain settings file.
        var baseDir = Path.GetDirectoryName(DesktopPaths.GetDesktopSettingsPath())!;
        _encryptedPath = Path.Combine(baseDir, $"appsettings.desktop{ScopedFileSuffix}.enc");
        _legacyPlainPath = DesktopPaths.GetDesktopSettingsPath();
    }

    public string DescribeStorageLocation() => _encryptedPath;

    public JsonObject LoadRoot()
    {
        lock (_gate)
        {
            TryMigrateLegacyDataIfNeeded();
            if (!File.Exists(_encryptedPath))
            {
                // Also reached when migration found nothing, or failed before saving.
                return [];
            }

            try
            {
                var blob = File.ReadAllBytes(_encryptedPath);
                var plain = Decrypt(blob);
                // A root that is not an object makes AsObject throw, which lands in the catch. A
                // literal JSON null gives an empty document.
                var node = JsonNode.Parse(plain)?.AsObject();
                return node ?? [];
            }
            catch (Exception ex)
            {
                // Decryption fails when the file was written under another key, for example the
                // machine-derived one.
                if (TryRecoverWithMachineKey() is { } recovered)
                {
                    return recovered;
                }

                _log.LogWarning(ex, "Failed to decrypt settings from {Path}; file will be replaced on next save.", _encryptedPath);
                return [];
            }
        }
    }

    public void SaveRoot(JsonObject root)
    {
        lock (_gate)
        {
            var json = root.ToJsonString(JsonWrite);
            var blob = Encrypt(json);
            var dir = Path.GetDirectoryName(_encryptedPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Replaces the whole file, so every save rewrites it with a new nonce.
            File.WriteAllBytes(_encryptedPath, blob);
        }
    }

    private byte[] Encrypt(string plaintext)
    {
        var key = GetOrCreateKey();
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var nonce = new byte[NonceSize];
        // A new random nonce on each save, because GCM must never reuse a nonce with the same key.
        RandomNumberGenerator.Fill(nonce);
        // GCM ciphertext is the same length as the plaintext. For example, 100 bytes of JSON give
        // a 128-byte blob.
        var ciphertext = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plain, ciphertext, tag);
        var blob = new byte[NonceSize + TagSize + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
        Buffer.BlockCopy(ciphertext, 0, blob, NonceSize + TagSize, ciphertext.Length);
        return blob;
    }

    private string Decrypt(byte[] blob)
    {
        // Fewer than 28 bytes cannot hold the nonce and the tag.
        if (blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Encrypted blob is too short.");
        }

        var key = GetOrCreateKey();
        var nonce = blob.AsSpan(0, NonceSize);
        var tag = blob.AsSpan(NonceSize, TagSize);
        var ciphertext = blob.AsSpan(NonceSize + TagSize);
        var plain = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, TagSize);
        // Throws if the key is wrong or the bytes were altered, and LoadRoot catches this.
        gcm.Decrypt(nonce, ciphertext, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] GetOrCreateKey()
    {
        // The cache is used only when it holds exactly 32 bytes.
        if (_cachedKey is { Length: 32 } cached)
        {
            return cached;
        }

        // False only when the read threw. A missing key still returns true with a null value and
        // falls through to key generation.
        if (!TryGetSecure(KeyStorageKey, out var existing))
        {
            // The stored key is left in place and no new one is written; this run uses the
            // machine-derived key, as when SecureStorage is unavailable.
            _log.LogWarning("SecureStorage could not be read for AES key; using machine-derived key.");
            _cachedKey = DeriveMachineKey();
            return _cachedKey;
        }

        if (!string.IsNullOrWhiteSpace(existing))
        {
            try
            {
                var raw = Convert.FromBase64String(existing);
                // A value of any other length falls through, and a new key overwrites it.
                if (raw.Length == 32)
                {
                    _cachedKey = raw;
                    return raw;
                }
            }
            catch
            {
                // regenerated below
            }
        }

        // Reached when no key is stored or the stored one is not valid 32-byte Base64. A file
        // written under an earlier key then fails to decrypt; LoadRoot tries the machine-derived
        // key, and otherwise returns an empty document.
        var newKey = RandomNumberGenerator.GetBytes(32);
        var encoded = Convert.ToBase64String(newKey);
        // The new key is used only if it could be stored; otherwise it is discarded and the
        // machine key is used instead.
        if (!TrySetSecure(KeyStorageKey, encoded))
        {
            _log.LogWarning("SecureStorage is unavailable for AES key; using machine-derived key. Data is encrypted on disk but the key is not hardware-protected.");
            _cachedKey = DeriveMachineKey();
            return _cachedKey;
        }

        _cachedKey = newKey;
        return newKey;
    }

    private JsonObject? TryRecoverWithMachineKey()
    {
        // Keeps the current key so the machine key is used for this one decrypt only.
        var previous = _cachedKey;
        JsonObject? node;
        try
        {
            _cachedKey = DeriveMachineKey();
            node = JsonNode.Parse(Decrypt(File.ReadAllBytes(_encryptedPath)))?.AsObject();
        }
        catch
        {
            return null;
        }
        finally
        {
            // Restored before SaveRoot, so the save goes through the normal key lookup, not
            // through the machine key.
            _cachedKey = previous;
        }

        if (node is null)
        {
            return null;
        }

        try
        {
            // If the previous key was null, this save calls GetOrCreateKey again and may create
            // and store a new key.
            SaveRoot(node);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to re-encrypt settings at {Path}.", _encryptedPath);
        }

        return node;
    }

    private static byte[] DeriveMachineKey()
    {
        // Gives the same key for the same machine and user, and SHA-256 yields exactly the 32
        // bytes AES-256 needs.
        var machine = Environment.MachineName ?? "unknown";
        var user = Environment.UserName ?? "unknown";
        return SHA256.HashData(Encoding.UTF8.GetBytes("sydara:desktop:" + machine + ":" + user));
    }

    private void TryMigrateLegacyDataIfNeeded()
    {
        // Once the encrypted file exists, migration is treated as done, and legacy leftovers are
        // cleaned up on every load.
        if (File.Exists(_encryptedPath))
        {
            CleanupLegacy();
            return;
        }

        // GetSecure also removes the entry if reading it throws.
        var legacyDoc = GetSecure(LegacyDocumentKey);
        if (!string.IsNullOrWhiteSpace(legacyDoc))
        {
            try
            {
                if (JsonNode.Parse(legacyDoc)?.AsObject() is { } obj)
                {
                    SaveRoot(obj);
                    _log.LogInformation("Migrated settings from SecureStorage to encrypted file at {Path}.", _encryptedPath);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to migrate legacy SecureStorage settings.");
            }

            // Runs even when parsing or saving failed, so a legacy document that could not be
            // parsed is dropped.
            CleanupLegacy();
            return;
        }

        // The plain file is deleted only after a successful save; otherwise it stays, and
        // migration is tried again on the next load.
        if (File.Exists(_legacyPlainPath))
        {
            try
            {
                var json = File.ReadAllText(_legacyPlainPath);
                if (JsonNode.Parse(json)?.AsObject() is { } obj)
                {
                    SaveRoot(obj);
                    TryDeleteFile(_legacyPlainPath);
                    _log.LogInformation("Migrated plain settings to encrypted file at {Path}.", _encryptedPath);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to migrate plain settings file.");
            }
        }
    }

    private void CleanupLegacy()
    {
        TryRemoveSecure(LegacyDocumentKey);
        TryRemoveSecure(LegacyFileEncryptionKeyStorage);
        TryDeleteFile(_legacyPlainPath);
        // Also removes an encrypted settings file at the separate path that DesktopPaths supplies.
        TryDeleteFile(DesktopPaths.GetDesktopEncryptedSettingsPath());
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static string? GetSecure(string key)
    {
        try
        {
            return SecureStorage.Default.GetAsync(key).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch
        {
            // Unlike TryGetSecure, a failed read here also removes the entry.
            try { SecureStorage.Default.Remove(key); } catch { /* ignore */ }
            return null;
        }
    }

    private static bool TryGetSecure(string key, out string? value)
    {
        try
        {
            // Returns true even when the key is absent and the value is null.
            value = SecureStorage.Default.GetAsync(key).ConfigureAwait(false).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }

    private static bool TrySetSecure(string key, string value)
    {
        try
        {
            SecureStorage.Default.SetAsync(key, value).ConfigureAwait(false).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryRemoveSecure(string key)
    {
        try
        {
            SecureStorage.Default.Remove(key);
        }
        catch
        {
            // ignore
        }
    }
}
