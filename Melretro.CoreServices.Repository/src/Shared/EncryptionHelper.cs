using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Encrypts short secrets for storage (the service user's password, the token signing key in
    /// the settings) with AES-256 under the service's built-in key. The result is base64 of a
    /// random IV followed by the ciphertext, so the same text encrypts differently each time.
    /// </summary>
    public static class EncryptionHelper
    {
        private const string Passphrase = "Melretro.CoreServices.EvbeRen";
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("EvbeRen.QuickEncrypt");

        /// <summary>
        /// The AES key, derived once from the built-in passphrase with PBKDF2.
        /// </summary>
        private static readonly Lazy<byte[]> Key = new Lazy<byte[]>(() =>
        {
            using (var derive = new Rfc2898DeriveBytes(Passphrase, Salt, 10000))
            {
                return derive.GetBytes(32);
            }
        });

        /// <summary>
        /// Encrypts the text; null stays null (a discovery range without a password keeps none).
        /// </summary>
        public static string QuickEncrypt(string plainText)
        {
            if (plainText == null)
            {
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key.Value;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses QuickEncrypt. Text that is not base64 throws FormatException, and text
        /// encrypted under another key throws CryptographicException; null stays null.
        /// </summary>
        public static string QuickDecrypt(string cipherText)
        {
            if (cipherText == null)
            {
                return null;
            }
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                int ivLength = aes.BlockSize / 8;
                if (data.Length <= ivLength)
                {
                    throw new CryptographicException("The encrypted text is too short.");
                }
                byte[] iv = new byte[ivLength];
                Array.Copy(data, iv, ivLength);
                aes.Key = Key.Value;
                aes.IV = iv;
                using (var input = new MemoryStream(data, ivLength, data.Length - ivLength))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
