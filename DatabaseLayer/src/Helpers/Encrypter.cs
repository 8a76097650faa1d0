using System;
using System.Security.Cryptography;
using System.Text;

namespace DatabaseLayer.Helpers
{
    /// <summary>
    /// AES-GCM text encryption. The AES key is the SHA-256 of the key string; the Base64 output
    /// carries the random nonce, the tag and the cipher text, in that order.
    /// </summary>
    public class Encrypter
    {
        private const int NonceBytes = 12;
        private const int TagBytes = 16;

        public static string EncryptString(string key, string plainText)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            byte[] data = new byte[NonceBytes + TagBytes + plain.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, NonceBytes));
            using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), TagBytes);
            aes.Encrypt(data.AsSpan(0, NonceBytes), plain, data.AsSpan(NonceBytes + TagBytes), data.AsSpan(NonceBytes, TagBytes));
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Throws when the text is not EncryptString output or was encrypted with another key.
        /// </summary>
        public static string DecryptString(string key, string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] plain = new byte[data.Length - NonceBytes - TagBytes];
            using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), TagBytes);
            aes.Decrypt(data.AsSpan(0, NonceBytes), data.AsSpan(NonceBytes + TagBytes), data.AsSpan(NonceBytes, TagBytes), plain);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
