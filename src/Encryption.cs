/*
 * Encrypts and decrypts strings with AES, using a key and IV both derived from a shared secret and
 * a fixed salt through PBKDF2. The two methods are a matched pair: text encrypted with one secret
 * comes back only through DecryptStringAES with that same secret. Ciphertext travels as Base64
 * text. Both methods keep no state and share only the salt bytes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalraTro
{
    public static class Encryption
    {
        /// <summary>
        /// Both methods use these bytes, so changing them makes every previously encrypted string
        /// undecryptable, because the derived key and IV would differ.
        /// </summary>
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static string EncryptStringAES(string plaintext, string sharedSecret)
        {
            // Empty input is rejected too, with ArgumentNullException rather than
            // ArgumentException, so callers must screen out empty values; ActivationKeyString maps
            // an empty key to an empty string without calling here.
            if (string.IsNullOrEmpty(plaintext))
            {
                throw new ArgumentNullException("plaintext");
            }
            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            string outStr; // Encrypted string to return
            // Rfc2898DeriveBytes given only a password and salt uses PBKDF2 with HMAC-SHA1 and
            // 1000 iterations.
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, Salt))
            {
                using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
                {
                    // Key and IV come from one derived byte stream in this order. With the default
                    // 256-bit key and 128-bit block, the first 32 bytes become the key and the
                    // next 16 the IV, and DecryptStringAES must draw them in the same order and
                    // sizes.
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

                    ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                    // Create the streams used for encryption.
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // Disposing the writer and then the CryptoStream flushes the final padded
                        // block into msEncrypt, so the array is read only after those usings
                        // close. The CA2202 suppression covers this chain of nested disposals.
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                //Write all data to the stream.
                                swEncrypt.Write(plaintext);
                            }
                        }
                        // ToArray still works after the CryptoStream has closed the MemoryStream.
                        // Example: five ASCII characters become five UTF-8 bytes, pad to one
                        // 16-byte block and encode as 24 Base64 characters.
                        outStr = Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static string DecryptStringAES(string ciphertext, string sharedSecret)
        {
            if (string.IsNullOrEmpty(ciphertext))
            {
                throw new ArgumentNullException("ciphertext");
            }
            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            // Declare the string used to hold
            // the decrypted text.
            string plaintext;
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, Salt))
            {
                using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
                {
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Malformed Base64 throws FormatException here. A wrong secret or altered
                    // ciphertext usually surfaces as CryptographicException from the padding check
                    // during ReadToEnd.
                    byte[] fromBase64String = Convert.FromBase64String(ciphertext);

                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(fromBase64String))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}
