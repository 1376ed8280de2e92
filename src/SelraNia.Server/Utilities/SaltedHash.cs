/*
 * Produces Base64 SHA-1 hashes of UTF-8 strings, either plain or prefixed with a random salt for
 * storing and checking passwords. Create makes an 8-byte random salt and hashes salt plus
 * password. Verify repeats that with the stored salt and compares the strings. The salt is hashed
 * as its Base64 text, so the stored Salt string must be passed back unchanged.
 */
using System;
using System.Security.Cryptography;

namespace SelraNia.Server.Utilities
{
    public sealed class SaltedHash
    {
        /// <summary>
        /// 8 random bytes give a 12-character Base64 salt; a SHA-1 hash is 20 bytes, or 28 Base64
        /// characters.
        /// </summary>
        private const int saltLength = 8;
        private readonly string salt;
        private readonly string hash;

        private static HashAlgorithm HashGenerator
        {
            get
            {
                // A new provider on every access, so no hash instance is shared between threads.
                return new SHA1CryptoServiceProvider();
            }
        }
        private static RandomNumberGenerator RandomGenerator
        {
            get
            {
                return new RNGCryptoServiceProvider();
            }
        }

        private SaltedHash(string salt, string hash)
        {
            this.salt = salt;
            this.hash = hash;
        }

        public string Salt
        {
            get { return salt; }
        }
        public string Hash
        {
            get { return hash; }
        }

        /// <summary>
        /// Unsalted: equal inputs always give equal output.
        /// </summary>
        public static string ComputeHash(string str)
        {
            return CalculateHash(str);
        }

        public static SaltedHash Create(string password)
        {
            string saltStr = CreateSalt();
            string hash = CalculateHash(saltStr, password);
            return new SaltedHash(saltStr, hash);
        }

        public static bool Verify(string salt, string hash, string password)
        {
            string testHash = CalculateHash(salt, password);
            // Ordinal string comparison of the two Base64 hashes. The stored hash must not be
            // null.
            return hash.Equals(testHash);
        }


        private static string CreateSalt()
        {
            byte[] bytes = CreateRandomBytes(saltLength);
            return BytesToString(bytes);
        }
        private static byte[] CreateRandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            RandomGenerator.GetBytes(bytes);
            return bytes;
        }

        private static string CalculateHash(string salt, string password)
        {
            // The salt is prepended as text, so "abc" with salt "Xy==" hashes the string
            // "Xy==abc".
            return CalculateHash(salt + password);
        }
        private static string CalculateHash(string str)
        {
            byte[] data = StringToBytes(str);
            byte[] hash = CalculateHash(data);
            return BytesToString(hash);
        }
        private static byte[] CalculateHash(byte[] data)
        {
            return HashGenerator.ComputeHash(data);
        }

        private static byte[] StringToBytes(string str)
        {
            return System.Text.Encoding.UTF8.GetBytes(str);
        }
        private static string BytesToString(byte[] data)
        {
            return Convert.ToBase64String(data);
        }
    }
}
