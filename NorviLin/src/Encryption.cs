/*
 * Encrypts strings with Triple DES in ECB mode with PKCS7 padding and returns Base64 text; Decrypt
 * reverses Encrypt when given the same key. The one-argument overloads use the class's built-in
 * key. The key string's UTF-8 bytes become the cipher key, so it must encode to a length Triple
 * DES accepts, or setting Key throws.
 */
using System.Text;
using System.Security.Cryptography;


namespace NorviLin
{
    public class Encryption
    {
        private static string key = "YOUR_3DES_KEY_16";

        public static string Encrypt(string input)
        {
            return Encrypt(input, key);
        }

        public static string Encrypt(string input, string key)
        {
            // PKCS7 adds a full 8-byte block even for empty input, so the Base64 result is never
            // empty.
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            TripleDESCryptoServiceProvider encryptor = new TripleDESCryptoServiceProvider();
            encryptor.Key = Encoding.UTF8.GetBytes(key);
            encryptor.Mode = CipherMode.ECB;
            encryptor.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = encryptor.CreateEncryptor();
            byte[] encryptedBytes = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            encryptor.Clear();
            return System.Convert.ToBase64String(encryptedBytes, 0, encryptedBytes.Length);
        }

        public static string Decrypt(string input)
        {
            return Decrypt(input, key);
        }

        public static string Decrypt(string input, string key)
        {
            // Input that is not valid Base64 throws a FormatException here, before any decryption
            // starts.
            byte[] inputBytes = System.Convert.FromBase64String(input);
            TripleDESCryptoServiceProvider decryptor = new TripleDESCryptoServiceProvider();
            decryptor.Key = Encoding.UTF8.GetBytes(key);
            decryptor.Mode = CipherMode.ECB;
            decryptor.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = decryptor.CreateDecryptor();
            byte[] decryptedBytes = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            decryptor.Clear();
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
