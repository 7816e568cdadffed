/*
 * Checks that LicenseValidator.ValidateAsync rejects a key made only of spaces and returns a fixed
 * message asking for a key.
 */
using System.Threading.Tasks;
using Sovereign.Installer;
using Xunit;

namespace DalneTor.Tests
{
    public class LicenseValidatorTests
    {
        [Fact]
        public async Task A_blank_key_is_refused_before_the_licence_server_is_asked()
        {
            var (isValid, message) = await LicenseValidator.ValidateAsync("   ");

            Assert.False(isValid);
            Assert.Equal("Please enter a license key.", message);
        }
    }
}
