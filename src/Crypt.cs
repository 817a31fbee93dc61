using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalnenia
{
    /// <summary>
    /// Reversible obfuscation of short strings, such as the API key in the state file. AES with a
    /// key derived from the passphrase; the random IV goes in front of the cipher text, and the
    /// whole is Base64. Null stays null.
    /// </summary>
    static class Crypt
    {
        public static string Encrypt(string text, string passphrase)
        {
            if (text == null)
            {
                return null;
            }

            using (Aes aes = createAes(passphrase))
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(aes.IV, 0, aes.IV.Length);
                using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string text, string passphrase)
        {
            if (text == null)
            {
                return null;
            }

            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = createAes(passphrase))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes createAes(string passphrase)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(passphrase));
            }
            return aes;
        }
    }
}
