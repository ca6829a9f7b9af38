using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalmeVio.Security.Cryptography
{
    /// <summary>
    /// Encrypts stored secrets (connection properties, passwords) with AES-256. The key is derived
    /// from a pass phrase with PBKDF2; each result carries its own random salt and IV, so the same
    /// text never encrypts twice alike. A null or empty pass phrase means the application's own key.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>The application's key, used when a caller passes no pass phrase.</summary>
        private const string DefaultPassPhrase = "PASSWORD_ENCODER_KEY_PLACEHOLDER";

        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            if (plainText == null)
                return null;

            var salt = GetRandomBytes(SaltSize);
            using (var aes = CreateAes(passPhrase, salt))
            {
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(salt, 0, salt.Length);
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;

            var data = Convert.FromBase64String(cipherText);
            var salt = new byte[SaltSize];
            Array.Copy(data, salt, SaltSize);
            using (var aes = CreateAes(passPhrase, salt))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                int offset = SaltSize + iv.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, offset, data.Length - offset);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>Encrypts a password for storing in a definition or setting.</summary>
        public static string Encrypt_PasswordEncoder(string plainText, string passPhrase)
        {
            return Encrypt(plainText, passPhrase);
        }

        /// <summary>Decrypts a password stored by <see cref="Encrypt_PasswordEncoder"/>.</summary>
        public static string Decrypt_PasswordEncoder(string cipherText, string passPhrase)
        {
            return Decrypt(cipherText, passPhrase);
        }

        /// <summary>Decrypts a value (salted, so random on each encryption) made with the application's key.</summary>
        public static string DecryptWithRandomness(string cipherText)
        {
            return Decrypt(cipherText, null);
        }

        /// <summary>Random letters and digits from a cryptographic source (for OAuth state, nonce, code verifier).</summary>
        public static string GetRandomText(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = GetRandomBytes(length);
            var sb = new StringBuilder(length);
            foreach (var b in bytes)
                sb.Append(chars[b % chars.Length]);
            return sb.ToString();
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(string.IsNullOrEmpty(passPhrase) ? DefaultPassPhrase : passPhrase, salt, Iterations))
            {
                var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Key = kdf.GetBytes(32);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                return aes;
            }
        }

        private static byte[] GetRandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }
    }
}
