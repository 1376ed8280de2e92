/*
 * Encrypts and decrypts strings with AES (RijndaelManaged) under a key derived from a shared
 * secret and a fixed salt through Rfc2898DeriveBytes. EncryptStringAES emits Base64 of a 4-byte IV
 * length, the IV, then the ciphertext. DecryptStringAES reads that layout back through
 * ReadByteArray, so both sides must use the same secret and salt. Decryption turns any failure
 * after its argument checks into a null result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SelraNia.Common.Logging;

namespace SelraNia.Mobile.WebLogic
{
    public class Crypto
    {
        /// <summary>
        /// Both methods derive the key from this salt, so changing it makes earlier ciphertexts
        /// undecryptable.
        /// </summary>
        static byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            // Empty and null input both throw before any crypto work starts.
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            string outStr = null;
            RijndaelManaged aesAlg = null;

            try
            {
                var key = new Rfc2898DeriveBytes(sharedSecret, _salt);
                
                aesAlg = new RijndaelManaged();
                // With the default 256-bit key size this takes 32 bytes from the derivation. The
                // IV is left as the random value RijndaelManaged generates.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                aesAlg.Padding = PaddingMode.PKCS7;

                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    // The length prefix comes from BitConverter, so its byte order is the
                    // platform's. A 16-byte IV is written as 10 00 00 00 on a little-endian
                    // machine.
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, 4);
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);

                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer and then the CryptoStream flushes the final padded
                        // block into msEncrypt. That is why ToArray runs only after these using
                        // blocks, and ToArray still works on the closed MemoryStream.
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }

                    // Example: "abc" is 3 UTF-8 bytes padded by PKCS7 to 16. With 4 prefix bytes
                    // and a 16-byte IV that gives 36 bytes, which is 48 Base64 characters.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            return outStr;
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            Log.GetLog().Debug("Entering DecryptStringAES, cipherText: " + cipherText);

            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            RijndaelManaged aesAlg = null;
            string plaintext = null;

            try
            {
                var key = new Rfc2898DeriveBytes(sharedSecret, _salt);
                // Invalid Base64, a short header or a wrong key (seen as bad padding) all throw
                // inside this try and end as a logged error and a null return.
                var fullCipher = Convert.FromBase64String(cipherText);                

                using (var msDecrypt = new MemoryStream(fullCipher))
                {
                    aesAlg = new RijndaelManaged();
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    aesAlg.Padding = PaddingMode.PKCS7;
                    // Reading the IV moves the stream past the header, so the CryptoStream below
                    // starts exactly at the ciphertext.
                    aesAlg.IV = ReadByteArray(msDecrypt);
                    
                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {                            
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error Decrypting cipherText", ex);
                plaintext = null;
            }
            finally
            {
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            Log.GetLog().Debug("Exiting DecryptStringAES");

            return plaintext;
        }

        /// <summary>
        /// Reads a 4-byte length and then that many bytes. It throws SystemException when either
        /// read returns fewer bytes than asked, which the caller turns into null.
        /// </summary>
        private static byte[] ReadByteArray(Stream s)
        {
            var rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }


            var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }
    }
}
