/*
 * Encrypts UTF-8 text with AES under a key that PBKDF2 derives from a shared secret and a fixed
 * salt, and reverses it. Each encryption uses the random IV that Aes.Create generates, puts it in
 * front of the cipher text and Base64-encodes the pair. Decryption reads the IV back from that
 * prefix, so both methods must be given the same secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Top.Service.Common
{
    /// <summary>
    /// AES encryption of text with a key derived from a shared secret; the random IV is kept
    /// before the cipher text and the result is Base64, so that it fits a cookie.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] m_salt = Encoding.ASCII.GetBytes("Top.Service.Common");

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            using (Aes aes = CreateAes(sharedSecret))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] iv = aes.IV;
                // With the default 128-bit block and PKCS7 padding, 3 bytes of text give 16 cipher
                // bytes, so the result is 16 + 16 = 32 bytes, or 44 Base64 characters.
                byte[] result = new byte[iv.Length + cipher.Length];
                iv.CopyTo(result, 0);
                cipher.CopyTo(result, iv.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(sharedSecret))
            {
                // The IV is one block long, 128 / 8 = 16 bytes for AES; input shorter than that
                // fails in Array.Copy.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Only the bytes after the IV prefix are decrypted; a wrong secret gives a
                    // wrong key, which typically fails the padding check with a
                    // CryptographicException.
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }

        private static Aes CreateAes(string sharedSecret)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, m_salt))
            {
                // The key length follows KeySize, 256 / 8 = 32 bytes by default; the same secret
                // and salt always derive the same key, which is what lets DecryptStringAES undo
                // EncryptStringAES.
                aes.Key = key.GetBytes(aes.KeySize / 8);
            }
            return aes;
        }
    }
}
