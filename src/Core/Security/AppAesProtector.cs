/*
 * Encrypts strings with AES in CBC mode with PKCS7 padding, using a key derived once from a fixed
 * string and a new random IV on every call. Protect writes the 16-byte IV followed by the
 * ciphertext as Base64, and Unprotect splits that same layout apart. Empty input gives empty
 * output in both directions.
 */
using System.Security.Cryptography;
using System.Text;

namespace TermitMc.Core.Security;

public sealed class AppAesProtector : IPasswordProtector
{
    /// <summary>
    /// SHA-256 yields 32 bytes, so AES runs with a 256-bit key.
    /// </summary>
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("TermitMc"));

    public string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;

        using var aes = Aes.Create();
        aes.Key = Key;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();

        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        byte[] result = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // For example, 5 UTF-8 bytes pad to one 16-byte block, so the payload is 32 bytes and 44
        // Base64 characters.
        byte[] payload = new byte[aes.IV.Length + result.Length];
        Buffer.BlockCopy(aes.IV, 0, payload, 0, aes.IV.Length);
        Buffer.BlockCopy(result, 0, payload, aes.IV.Length, result.Length);

        return Convert.ToBase64String(payload);
    }

    public string Unprotect(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return string.Empty;

        byte[] payload = Convert.FromBase64String(cipherText);

        if (payload.Length < 16)
            throw new CryptographicException("Данные повреждены.");

        byte[] iv = new byte[16];
        byte[] encryptedData = new byte[payload.Length - 16];

        Buffer.BlockCopy(payload, 0, iv, 0, 16);
        Buffer.BlockCopy(payload, 16, encryptedData, 0, encryptedData.Length);

        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        byte[] decrypted = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);

        return Encoding.UTF8.GetString(decrypted);
    }
}
