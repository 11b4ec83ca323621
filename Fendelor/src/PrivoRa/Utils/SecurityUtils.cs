/*
 * Encrypts byte arrays and strings with Rijndael, using a key and an IV derived from a built-in
 * password. Encrypt and Decrypt rebuild the same derivation on each call so that their outputs
 * round-trip. The Base64 pair wraps them for text and uses UTF-8 for the string bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrivoRa.Utils
{
    /// <summary>
    /// A class that provides simple encryption and decryption
    /// </summary>
    public class SecurityUtils
    {
        private static string Password = "PASSWORD_PLACEHOLDER";
        private static byte[] Key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER");

        public static byte[] Encrypt(byte[] clearBytes)
        {
            // A fresh PasswordDeriveBytes on each call matters: successive GetBytes calls continue
            // one output stream. The 32-byte key and then the 16-byte IV are reproducible only
            // when requested in this order from a new instance.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                                                                0x00, 0x00, 0x00});
            return Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        /// <summary>
        /// Rijndael.Create defaults to a 128-bit block, CBC mode and PKCS7 padding, so output is
        /// padded up to the next 16-byte multiple: 5 input bytes give 16, and 16 give 32.
        /// </summary>
        private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            MemoryStream memoryStream = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(memoryStream, alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearData, 0, clearData.Length);
            // Close flushes the final padded block into memoryStream; reading the array before
            // this call would lose that block.
            cs.Close();
            byte[] encryptedData = memoryStream.ToArray();
            return encryptedData;
        }

        public static byte[] Decrypt(byte[] cipherData)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                                                                0x00, 0x00, 0x00});
            return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream memoryStream = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            // A wrong key or damaged input usually fails the padding check when Close runs, which
            // throws CryptographicException.
            CryptoStream cs = new CryptoStream(memoryStream, alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            cs.Close();
            byte[] decryptedData = memoryStream.ToArray();
            return decryptedData;
        }

        public static string EncryptBase64(string plainText)
        {
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plainText)));
        }

        public static string DecryptBase64(string base64EncodedData)
        {
            // Throws FormatException when the input is not valid Base64.
            byte[] cripto = Convert.FromBase64String(base64EncodedData);
            cripto = Decrypt(cripto);
            return Encoding.UTF8.GetString(cripto);
        }
    }
}
