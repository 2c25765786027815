/*
 * Checks that AES text encryption round-trips under the same secret, differs between calls and is
 * refused under another secret.
 */
using System.Security.Cryptography;
using Xunit;

namespace Top.Service.Common.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void DecryptGivesTheTextBackOnlyWithTheSameSecret()
        {
            string cipher = Crypto.EncryptStringAES("ann|secret|DOM", "one");
            // Each call draws a new IV, so encrypting the same text twice gives different Base64.
            Assert.NotEqual(cipher, Crypto.EncryptStringAES("ann|secret|DOM", "one"));
            Assert.Equal("ann|secret|DOM", Crypto.DecryptStringAES(cipher, "one"));
            Assert.ThrowsAny<CryptographicException>(() => Crypto.DecryptStringAES(cipher, "two"));
        }
    }
}
