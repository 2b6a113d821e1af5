/*
 * Encrypt writes a 16-byte IV, taken from the plaintext's hash, in front of the ciphertext.
 * Decrypt reads that IV back, decrypts the rest with the same derived key, and recomputes the hash
 * to verify it. Both directions build their cipher through CreateAes, so mode, padding and key
 * match.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts the JSON of the local save files (AES-CBC, key derived from a fixed phrase).
/// The IV is the start of the text's SHA-256, so Decrypt can check it: a corrupt file reads as null.
/// </summary>
public static class ShardStorageEncryption
{
    private const string KeyPhrase = "Valdavex.ShardStorage.v1";
    private const int IvSize = 16;

    public static byte[] Encrypt(string json)
    {
        // Null input is encrypted as an empty string, so decrypting its output gives an empty
        // string, not null.
        byte[] plain = Encoding.UTF8.GetBytes(json ?? string.Empty);
        byte[] iv = new byte[IvSize];
        Array.Copy(Hash(plain), iv, IvSize);

        byte[] cipher;
        using (Aes aes = CreateAes())
        using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, iv))
            cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

        byte[] result = new byte[IvSize + cipher.Length];
        Array.Copy(iv, result, IvSize);
        Array.Copy(cipher, 0, result, IvSize, cipher.Length);
        return result;
    }

    public static string Decrypt(byte[] data)
    {
        // PKCS7 padding always adds at least one 16-byte block, so data no longer than the IV
        // cannot hold a valid ciphertext.
        if (data == null || data.Length <= IvSize) return null;

        byte[] iv = new byte[IvSize];
        Array.Copy(data, iv, IvSize);
        byte[] plain;
        try
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, iv))
                plain = decryptor.TransformFinalBlock(data, IvSize, data.Length - IvSize);
        }
        catch (CryptographicException)
        {
            // Bad padding after decryption comes back as a null result instead of an exception.
            return null;
        }

        byte[] hash = Hash(plain);
        // Only the first 16 hash bytes are compared, the same slice that Encrypt used as the IV.
        for (int i = 0; i < IvSize; i++)
            if (hash[i] != iv[i]) return null;

        return Encoding.UTF8.GetString(plain);
    }

    private static Aes CreateAes()
    {
        Aes aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        // The key is the 32-byte SHA-256 digest of the phrase, which makes this AES-256.
        aes.Key = Hash(Encoding.UTF8.GetBytes(KeyPhrase));
        return aes;
    }

    private static byte[] Hash(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create())
            return sha.ComputeHash(bytes);
    }
}
