/*
 * Encrypts and decrypts UTF-8 text with AES and exchanges the ciphertext as Base64, using the key
 * from CipherKeyProvider and an IV decoded from a StringTable entry. Both directions pass the
 * bytes through one private stream helper. Any failure returns an empty string instead of
 * throwing. LicenseClient decodes replies through a lazily created shared instance, while
 * DeviceFingerprint creates its own instance for each record.
 */
using App.Text;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Composition
{
    internal class AesCipher
    {
        public AesCipher()
        {
            iv = Convert.FromBase64String(StringTable.GetString108());
            key = CipherKeyProvider.GetKeyBytes();
        }
        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on later
        /// calls.
        /// </summary>
        internal static AesCipher GetInstance() => AesCipher.instance ?? (AesCipher.instance = new AesCipher());

        internal string Encrypt(string text)
        {
            try
            {
                // Only the key and IV are supplied and the other Aes.Create settings are left as
                // they are, so Decrypt must use the same key and IV to reverse Encrypt.
                using (var aes = Aes.Create())
                {
                    byte[] encrypted = Transform(Encoding.UTF8.GetBytes(text), aes.CreateEncryptor(key, Convert.FromBase64String(StringTable.GetString108())));
                    return Convert.ToBase64String(encrypted);
                }
            }
            catch (Exception) { }

            // Reached when any exception is caught, such as a key or IV of the wrong length, and
            // callers treat the empty result as failure.
            return string.Empty;
        }

        internal string Decrypt(string text)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    byte[] decrypted = Transform(Convert.FromBase64String(text), aes.CreateDecryptor(key, Convert.FromBase64String(StringTable.GetString108())));
                    return Encoding.UTF8.GetString(decrypted);
                }
            }
            catch (Exception) { }

            // Reached when the input is not valid Base64 or does not decrypt with this key and IV,
            // and LicenseClient checks for exactly this empty result.
            return string.Empty;
        }

        private static byte[] Transform(byte[] data, ICryptoTransform transform)
        {
            using (var memoryStream = new MemoryStream())
            using (var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
            {
                cryptoStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the last padded block, and without it the returned array
                // would be missing its final bytes.
                cryptoStream.FlushFinalBlock();
                return memoryStream.ToArray();
            }
        }
        private readonly byte[] iv;
        private readonly byte[] key;
        private static AesCipher instance;
    }
}
