/*
 * Checks that Unprotect reverses Protect with and without entropy, that different entropy fails
 * with CryptographicException, and that empty input gives back empty output.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Torritix.Obviria.Storage.Tests
{
    public sealed class SafeguardTests
    {
        [Fact]
        public void Unprotect_GivesBackWhatProtectProtected()
        {
            var safeguard = new Safeguard();
            var data = Encoding.UTF8.GetBytes("secret");
            var entropy = new byte[] { 1, 2, 3 };

            Assert.Equal(data, safeguard.Unprotect(safeguard.Protect(data)));
            Assert.Equal(data, safeguard.Unprotect(safeguard.Protect(data, entropy), entropy));
            Assert.Throws<CryptographicException>(() => safeguard.Unprotect(safeguard.Protect(data, entropy), new byte[] { 4 }));
            // An empty array is accepted, not rejected as malformed protected data.
            Assert.Empty(safeguard.Unprotect(new byte[] { }));
        }
    }
}
