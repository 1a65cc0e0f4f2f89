/*
 * Writes one shared secret twice and checks that both the sync and async reads see the latest
 * value. A missing secret throws a plain Exception naming the secret, and a name the vault rejects
 * surfaces the service's RequestFailedException.
 */
using System;
using System.Threading.Tasks;
using Azure;
using Xunit;

namespace Garverio.Azure.Tests
{
    /// <summary>
    /// Key Vault secrets against the stand-in stubs/keyvault.js, started by stubs/start; the
    /// settings are in App.config.
    /// </summary>
    public class VaultHelperTests
    {
        [Fact]
        public async Task SetSecretIsReadBackAndReplaced()
        {
            VaultHelper.SetSecret(VaultSecrets.JWT_SECRET_KEY, "first");
            Assert.Equal("first", VaultHelper.GetSecret(VaultSecrets.JWT_SECRET_KEY));
            VaultHelper.SetSecret(VaultSecrets.JWT_SECRET_KEY, "second");
            Assert.Equal("second", await VaultHelper.GetSecretAsync(VaultSecrets.JWT_SECRET_KEY));
        }

        [Fact]
        public void MissingSecretAndFailedWriteReachTheCaller()
        {
            // The Guid suffix makes the name unknown to the vault and uses only letters, digits
            // and hyphens.
            var name = "Never-Set-" + Guid.NewGuid().ToString("N");
            var error = Assert.Throws<Exception>(() => VaultHelper.GetSecret(name));
            Assert.Equal("Secret not found: " + name, error.Message);
            // Key Vault secret names allow only letters, digits and hyphens, so the underscores
            // make the write fail.
            Assert.ThrowsAny<RequestFailedException>(() => VaultHelper.SetSecret("no_underscores", "value"));
        }
    }
}
