/*
 * Encrypts small byte arrays with AES-GCM into one array of random nonce, tag and ciphertext,
 * which Decrypt splits apart again, returning null rather than throwing when the blob is short or
 * fails authentication.
 */
using System.Security.Cryptography;

namespace Nuages.Services;

/// <summary>Authenticated encryption of small blobs (AES-GCM): nonce | tag | ciphertext.</summary>
public static class SecureBlob
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Encrypt(byte[] plain, byte[] key)
    {
        // Ciphertext has the plaintext's length, so a 5-byte input gives 12 + 16 + 5 = 33 bytes.
        var blob = new byte[NonceSize + TagSize + plain.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        // Each call draws a fresh nonce, so one key never reuses it.
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plain, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    /// <summary>Null when the blob is too short, tampered with, or made with another key.</summary>
    public static byte[]? Decrypt(byte[] blob, byte[] key)
    {
        // Exactly 28 bytes is valid and decrypts to an empty array.
        if (blob.Length < NonceSize + TagSize) return null;
        var plain = new byte[blob.Length - NonceSize - TagSize];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
