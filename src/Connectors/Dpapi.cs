using System.Security.Cryptography;
using System.Text;
using PolyStudio;

namespace DbTools.Connectors;

/// <summary>
/// Cross-platform credential protection for stored connector secrets/SSH secrets.
/// - Windows: DPAPI.
/// - Linux/macOS: AES-256-GCM with a 32-byte key sourced from
///   <c>POLYSTUDIO_SECRET_KEY</c> (base64) or, as a fallback, generated and persisted
///   at <c>POLYSTUDIO_SECRET_KEY_FILE</c> or the per-user app data dir.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Leading marker byte of every AES blob; Unprotect routes on it, so it must never change once
    /// secrets are stored.
    /// </summary>
    private const byte VersionAes = 2;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Loaded once per process and reused by every call; only read or set under KeyLock.
    /// </summary>
    private static byte[]? _cachedKey;
    private static readonly object KeyLock = new();

    public static byte[] Protect(string plain)
    {
        // Null or empty input yields an empty array, which Unprotect maps back to null rather than
        // an empty string.
        if (string.IsNullOrEmpty(plain)) return [];
        var bytes = Encoding.UTF8.GetBytes(plain);
        if (!OperatingSystem.IsWindows())
            return ProtectAes(bytes);

        // Windows path keeps DPAPI for backwards compatibility
        return ProtectDpapi(bytes);
    }

    public static string? Unprotect(byte[]? data)
    {
        if (data == null || data.Length == 0) return null;

        // Windows: prefer DPAPI blobs (no version byte → first byte is arbitrary DPAPI data)
        if (OperatingSystem.IsWindows() && data[0] != VersionAes)
        {
            return Encoding.UTF8.GetString(UnprotectDpapi(data));
        }

        // AES blob (starts with version byte)
        if (data[0] == VersionAes)
            return Encoding.UTF8.GetString(UnprotectAes(data));

        // Non-Windows but blob is not AES — surface a clear error instead of garbage
        throw new CryptographicException(
            "This secret was encrypted with Windows DPAPI and cannot be decrypted on this OS. " +
            "Re-enter the password/SSH secret on this host, or run the app on Windows once and migrate.");
    }

    private static byte[] ProtectDpapi(byte[] bytes) =>
        ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);

    private static byte[] UnprotectDpapi(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    private static byte[] ProtectAes(byte[] plain)
    {
        var key = GetOrCreateKey();
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);

        // Layout is marker, nonce, ciphertext, tag; a 5-byte secret gives 1 + 12 + 5 + 16 = 34
        // bytes.
        var output = new byte[1 + NonceSize + cipher.Length + TagSize];
        output[0] = VersionAes;
        Buffer.BlockCopy(nonce, 0, output, 1, NonceSize);
        Buffer.BlockCopy(cipher, 0, output, 1 + NonceSize, cipher.Length);
        Buffer.BlockCopy(tag, 0, output, 1 + NonceSize + cipher.Length, TagSize);
        return output;
    }

    private static byte[] UnprotectAes(byte[] data)
    {
        var key = GetOrCreateKey();
        var nonce = data[1..(1 + NonceSize)];
        // GCM ciphertext is the same length as the plaintext, so it is whatever lies between the
        // nonce and the trailing tag.
        var cipher = data[(1 + NonceSize)..^TagSize];
        var tag = data[^TagSize..];
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, TagSize);
        // Throws when the tag does not match, for instance with a different key or altered bytes.
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    private static byte[] GetOrCreateKey()
    {
        // Without the lock, concurrent first calls could each generate and write a different key,
        // leaving earlier blobs undecryptable.
        lock (KeyLock)
        {
            if (_cachedKey is not null) return _cachedKey;

            // 1) Env var (base64). Highest priority — good for CI / containers.
            var envKey = Environment.GetEnvironmentVariable("POLYSTUDIO_SECRET_KEY");
            if (!string.IsNullOrWhiteSpace(envKey))
            {
                // The key is cached before its length is checked, so a wrong-length value stays
                // cached and is returned by later calls.
                _cachedKey = Convert.FromBase64String(envKey);
                if (_cachedKey.Length != 32)
                    throw new CryptographicException("POLYSTUDIO_SECRET_KEY must be 32 bytes of base64 (256-bit key).");
                return _cachedKey;
            }

            // 2) Key file (env override → app data).
            var keyFile = Environment.GetEnvironmentVariable("POLYSTUDIO_SECRET_KEY_FILE");
            if (string.IsNullOrWhiteSpace(keyFile))
            {
                keyFile = Path.Combine(AppData.Root, "secrets", "secret.key");
            }
            var full = Path.GetFullPath(keyFile);

            if (File.Exists(full))
            {
                _cachedKey = File.ReadAllBytes(full);
                if (_cachedKey.Length != 32)
                    throw new CryptographicException($"Secret key file '{full}' must be exactly 32 bytes.");
                return _cachedKey;
            }

            // 3) Generate + persist with strict perms (Unix: 600).
            _cachedKey = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, _cachedKey);
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    // The file is written with default permissions first and narrowed afterwards;
                    // if narrowing fails the key stays as written.
                    File.SetUnixFileMode(full, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch { /* best effort */ }

            return _cachedKey;
        }
    }
}
