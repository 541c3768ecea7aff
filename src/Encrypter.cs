using System;
using System.Security.Cryptography;
using System.Text;

namespace TelvoMex
{
    // AES-256-CBC (PKCS7) of UTF-8 text with the caller's key (32 bytes) and IV (16 bytes).
    public static class Encrypter
    {
        public static byte[] Encrypt(string plain, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            using (var enc = aes.CreateEncryptor(key, iv))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plain);
                return enc.TransformFinalBlock(bytes, 0, bytes.Length);
            }
        }

        // "" when the bytes do not decrypt (wrong length, padding or key).
        public static string Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            if (data == null || data.Length == 0)
                return "";
            try
            {
                using (var aes = Aes.Create())
                using (var dec = aes.CreateDecryptor(key, iv))
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
