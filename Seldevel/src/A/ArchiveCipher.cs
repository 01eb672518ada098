using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace A
{
    /// <summary>
    /// Encodes and decodes archive bytes with a key (AES, the key's SHA-256 as key, the IV first).
    /// </summary>
    internal static class ArchiveCipher
    {
        internal static void EncodeFile(string sourceFile, string targetFile, string key)
        {
            File.WriteAllBytes(targetFile, Encode(File.ReadAllBytes(sourceFile), key));
        }

        internal static byte[] Encode(byte[] data, string key)
        {
            using (Aes aes = Create(key))
            {
                aes.GenerateIV();
                byte[] encoded = aes.EncryptCbc(data, aes.IV);
                byte[] result = new byte[aes.IV.Length + encoded.Length];
                aes.IV.CopyTo(result, 0);
                encoded.CopyTo(result, aes.IV.Length);
                return result;
            }
        }

        /// <summary>
        /// Returns null when the data cannot be decoded with this key.
        /// </summary>
        internal static byte[] Decode(byte[] data, string key)
        {
            try
            {
                using (Aes aes = Create(key))
                {
                    return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }
    }
}
