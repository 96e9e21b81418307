/*
 * Encrypts and decrypts text cache files with AES-GCM under one key derived when the type loads.
 * Each file stores a random nonce, the authentication tag and the ciphertext, and reads split that
 * layout back apart.
 */
namespace Tortarix.Core.Security;

using System.Security.Cryptography;
using System.Text;
using System.IO;

public static class CacheProtection
{
    private const int NonceSize = 12; // AES-GCM standard
    private const int TagSize = 16;   // AES-GCM standard

    /// <summary>
    /// Computed once by the static initializer, so every read and write in the process uses the
    /// same key.
    /// </summary>
    private static readonly byte[] DerivedKey = DeriveKey();

    public static string ReadEncrypted(string path)
    {
        var encrypted = File.ReadAllBytes(path);
        return Decrypt(encrypted);
    }

    public static async Task<string> ReadEncryptedAsync(
        string path,
        CancellationToken ct = default)
    {
        var encrypted = await File.ReadAllBytesAsync(path, ct);
        return Decrypt(encrypted);
    }

    public static async Task WriteEncryptedAsync(
        string path,
        string plainText,
        CancellationToken ct = default)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);

        var nonce = new byte[NonceSize];
        // A fresh random nonce on each write means identical text produces different files.
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[plain.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(DerivedKey, TagSize);
        aes.Encrypt(nonce, plain, ciphertext, tag);

        // nonce (12) + tag (16) + ciphertext (n)
        var output = new byte[NonceSize + TagSize + ciphertext.Length];
        // For a 5-byte UTF-8 text, the file is 12 + 16 + 5 = 33 bytes.
        nonce.CopyTo(output, 0);
        tag.CopyTo(output, NonceSize);
        ciphertext.CopyTo(output, NonceSize + TagSize);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, output, ct);
    }

    private static string Decrypt(byte[] input)
    {
        // Anything under 28 bytes cannot hold a nonce and tag. Longer input that was altered, or
        // was written under another key, fails the tag check in Decrypt with a
        // CryptographicException.
        if (input.Length < NonceSize + TagSize)
            throw new CryptographicException("Cache file is too short to be valid.");

        var nonce = input.AsSpan(0, NonceSize);
        var tag = input.AsSpan(NonceSize, TagSize);
        var ciphertext = input.AsSpan(NonceSize + TagSize);

        var plain = new byte[ciphertext.Length];

        using var aes = new AesGcm(DerivedKey, TagSize);
        aes.Decrypt(nonce, ciphertext, tag, plain);

        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveKey()
    {
        var seed = "<KEY_SEED_PLACEHOLDER>"u8.ToArray();
        var salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        // PBKDF2 with SHA-256 and 100,000 iterations stretches the seed into 32 bytes, which makes
        // AesGcm use AES-256.
        return Rfc2898DeriveBytes.Pbkdf2(seed, salt, 100_000, HashAlgorithmName.SHA256, 32);
    }
}
