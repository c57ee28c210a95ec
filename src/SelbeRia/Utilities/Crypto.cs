/*
 * Encrypts and decrypts text with AES in CBC mode with PKCS7 padding, using a fixed key and IV
 * built from the two hex constants, and carries the ciphertext as Base64. Encrypt treats null as
 * empty text. Decrypt trims whitespace before Base64 decoding and throws on bad Base64 or bad
 * padding. Because the key and IV never change, equal plaintexts always give equal ciphertexts.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SelbeRia
{
    /// <summary>
    /// Encryption of the agent's settings files (AES-256-CBC, PKCS7, Base64 text).
    /// </summary>
    public static class Crypto
    {
        private const string KeyHex = "5345424552494144455244544f53454e534f52534552564943454b4559303031";
        private const string IvHex = "44524454534e53525356434956303031";

        public static string Encrypt(string text)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string text)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // Trim lets a file ending in a newline still decode; a null text throws here.
                byte[] data = Convert.FromBase64String(text.Trim());
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string BytesToHexString(byte[] bytes)
        {
            // Produces lowercase hex with no separators; for example, bytes 0xAB, 0x01 give
            // "ab01".
            return Convert.ToHexString(bytes).ToLower();
        }

        private static Aes CreateAes()
        {
            // Each call builds a new Aes object, which the caller disposes through its using
            // block.
            Aes aes = Aes.Create();
            aes.Key = Convert.FromHexString(KeyHex);
            aes.IV = Convert.FromHexString(IvHex);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
