/*
 * Supplies the AES key by Base64-decoding a StringTable entry into raw bytes.
 */
using App.Text;
using System;

namespace Composition
{
    internal static class CipherKeyProvider
    {
        static string GetEncodedKey() => StringTable.GetString109();

        internal static byte[] GetKeyBytes() => Convert.FromBase64String(GetEncodedKey());
    }
}
