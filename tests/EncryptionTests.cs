/*
 * Checks that a secret encrypted with a shared secret decrypts back under that same secret, and
 * that both methods reject missing arguments, naming the parameter.
 */
using System;
using Xunit;

namespace ZalraTro.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void SecretComesBackWithTheSameKey()
        {
            string cipher = Encryption.EncryptStringAES("ABCD-12345-EFGH", "ObsaDex Editor");

            Assert.NotEqual("ABCD-12345-EFGH", cipher);
            Assert.Equal("ABCD-12345-EFGH", Encryption.DecryptStringAES(cipher, "ObsaDex Editor"));
        }

        [Fact]
        public void EmptyInputThrows()
        {
            // An empty string is rejected like null: both throw ArgumentNullException, and the
            // check matches on the parameter name.
            Assert.Throws<ArgumentNullException>("plaintext", () => Encryption.EncryptStringAES("", "key"));
            Assert.Throws<ArgumentNullException>("sharedSecret", () => Encryption.EncryptStringAES("secret", null));
            Assert.Throws<ArgumentNullException>("ciphertext", () => Encryption.DecryptStringAES(null, "key"));
            Assert.Throws<ArgumentNullException>("sharedSecret", () => Encryption.DecryptStringAES("c2VjcmV0", ""));
        }
    }
}
