/*
 * Each call builds a fresh RSA object from PEM text and disposes it afterward, so nothing is
 * cached and the key is parsed on every call.
 */
using System;
using System.Security.Cryptography;

namespace Seldevel.Utils
{
    /// <summary>
    /// RSA signatures (PKCS#1) with PEM keys; the hash is SHA-256 unless one is given.
    /// </summary>
    public static class RSAPublicKeyUtil
    {
        public static string Sign(byte[] data, string privateKey, HashAlgorithmName? hashAlgorithm)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(privateKey);
                // The signature comes back as Base64, but Verify takes raw bytes, so it must be
                // decoded before checking.
                return Convert.ToBase64String(rsa.SignData(data, hashAlgorithm ?? HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        public static bool Verify(byte[] data, byte[] signature, string publicKey, HashAlgorithmName? hashAlgorithm)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(publicKey);
                // A mismatch returns false rather than throwing; malformed PEM throws from the
                // import.
                return rsa.VerifyData(data, signature, hashAlgorithm ?? HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
