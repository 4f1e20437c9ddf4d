using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace EvraNix.Ide.Security;

/// <summary>
/// AES-256 implementation of credential encryption.
/// Uses AES in CBC mode with PKCS7 padding.
/// IV is prepended to ciphertext.
/// </summary>
public class AesCredentialEncryption : ICredentialEncryption
{
    private readonly byte[] _key;

    /// <summary>
    /// Creates a new instance derived from the specified secret.
    /// </summary>
    /// <param name="secret">The secret passphrase (the configured CredentialSecret).</param>
    public AesCredentialEncryption(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            throw new ArgumentException("Secret cannot be null or empty", nameof(secret));
        // SHA-256 of the UTF-8 secret always gives a 32-byte key, so AES runs with a 256-bit key
        // whatever the secret's length.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    }

    /// <inheritdoc />
    public string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            throw new ArgumentException("Plaintext cannot be null or empty", nameof(plaintext));

        using var aes = Aes.Create();
        aes.Key = _key;
        // A fresh IV per call makes equal plaintexts encrypt differently. Decrypt reads it back
        // from the first 16 bytes.
        aes.GenerateIV();

        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        var encryptedBytes = aes.EncryptCbc(plaintextBytes, aes.IV, PaddingMode.PKCS7);

        // Prepend IV to ciphertext
        var result = new byte[aes.IV.Length + encryptedBytes.Length];
        aes.IV.CopyTo(result, 0);
        encryptedBytes.CopyTo(result, aes.IV.Length);

        // Example: a 5-byte plaintext pads to 16 ciphertext bytes. With the 16-byte IV that makes
        // 32 bytes, or 44 Base64 characters.
        return Convert.ToBase64String(result);
    }

    /// <inheritdoc />
    public string Decrypt(string ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext))
            throw new ArgumentException("Ciphertext cannot be null or empty", nameof(ciphertext));

        var fullBytes = Convert.FromBase64String(ciphertext);

        // AES block size is 16 bytes, so IV is the first 16 bytes
        if (fullBytes.Length < 16)
            throw new CryptographicException("Invalid ciphertext: too short");

        using var aes = Aes.Create();
        aes.Key = _key;

        var iv = fullBytes[..16];
        var encryptedBytes = fullBytes[16..];

        var decryptedBytes = aes.DecryptCbc(encryptedBytes, iv, PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(decryptedBytes);
    }
}
