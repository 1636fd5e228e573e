/*
 * Encrypts text with AES under a 32-byte key hashed from the given key string, so a key string of
 * any length works. The result is Base64 of a random 16-byte IV followed by the ciphertext.
 * Decrypt reads the first 16 bytes back as the IV and decrypts the rest with the same derived key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElroLor
{
    /// <summary>
    /// Szyfrowanie tekstu AES (klucz = SHA-256 z podanego klucza, losowy IV na początku),
    /// wynik w Base64.
    /// </summary>
    public static class Szyfr
    {
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Klucz(key);
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] dane = Encoding.UTF8.GetBytes(text);
                        cs.Write(dane, 0, dane.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string text, string key)
        {
            byte[] dane = Convert.FromBase64String(text.Trim());
            using (Aes aes = Aes.Create())
            {
                aes.Key = Klucz(key);
                byte[] iv = new byte[16];
                Array.Copy(dane, iv, 16);
                aes.IV = iv;
                using (ICryptoTransform d = aes.CreateDecryptor())
                {
                    byte[] wynik = d.TransformFinalBlock(dane, 16, dane.Length - 16);
                    return Encoding.UTF8.GetString(wynik);
                }
            }
        }

        private static byte[] Klucz(string key)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        }
    }
}
