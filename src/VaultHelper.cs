/*
 * Reads and writes Azure Key Vault secrets through a service-principal credential whose vault URI,
 * tenant, client ID and client secret come from application settings. Each call builds its own
 * credential and SecretClient, so no client is shared between calls.
 */
using Azure;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace Garverio.Azure
{
    public static class VaultHelper
    {
        /// <summary>
        /// Read once, when the class is first used; a missing setting stays null and makes new Uri
        /// throw on every call.
        /// </summary>
        private static readonly string keyVaultUri = ConfigurationManager.AppSettings["KEYVAULT_URI"];
        private static readonly string keyVaultTenantId = ConfigurationManager.AppSettings["AZURE_TENANT_ID"];
        private static readonly string keyVaultClientId = ConfigurationManager.AppSettings["AZURE_CLIENT_ID"];
        private static readonly string keyVaultSecret = ConfigurationManager.AppSettings["AZURE_SECRET"];
        public static string GetSecret(string secretName)
        {
            try
            {
                var credential = new ClientSecretCredential(keyVaultTenantId, keyVaultClientId, keyVaultSecret);
                var client = new SecretClient(new Uri(keyVaultUri), credential);
                return client.GetSecret(secretName).Value.Value;
            }
            catch (RequestFailedException)
            {
                // Request failures, such as a missing secret, become a plain Exception naming the
                // secret, and the original exception is not kept.
                throw new Exception("Secret not found: " + secretName);
            }
        }

        public async static Task<string> GetSecretAsync(string secretName)
        {
            var credential = new ClientSecretCredential(keyVaultTenantId, keyVaultClientId, keyVaultSecret);
            var client = new SecretClient(new Uri(keyVaultUri), credential);
            // Unlike GetSecret, request failures reach the caller as RequestFailedException.
            return (await client.GetSecretAsync(secretName).ConfigureAwait(false)).Value.Value;
        }


        public static void SetSecret(string secretName, string value)
        {
            var credential = new ClientSecretCredential(keyVaultTenantId, keyVaultClientId, keyVaultSecret);
            var client = new SecretClient(new Uri(keyVaultUri), credential);
            // The synchronous call returns once the write is done, and a failure reaches the caller.
            client.SetSecret(secretName, value);
        }
    }
}
