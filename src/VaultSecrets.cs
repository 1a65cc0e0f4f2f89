/*
 * Key Vault secret names for use as secretName: a JWT AES key, vector and secret key, an ISV
 * client ID and secret, and test and production API keys.
 */
namespace Garverio.Azure
{
    public static class VaultSecrets
    {
        public const string JWT_AES_KEY = "AESKey";
        public const string JWT_AES_VECTOR = "AESVector";
        public const string JWT_SECRET_KEY = "JWTSecretKey";

        public const string VIVAWALLET_ISV_CLIENT_ID = "VivaWallet-ISV-Client-ID";
        public const string VIVAWALLET_ISV_CLIENT_SECRET = "VivaWallet-ISV-Client-Secret";

        public const string TEST_JALTELIO_API_KEY = "Test-Jaltelio-Api-Key";
        public const string PROD_JALTELIO_API_KEY = "Prod-Jaltelio-Api-Key";
    }
}
