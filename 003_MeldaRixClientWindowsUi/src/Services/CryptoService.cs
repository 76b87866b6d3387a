/*
 * Wraps Windows DPAPI and the system random generator. Protect and Unprotect use CurrentUser
 * scope, so only the same Windows account, given the same optional entropy, can unprotect what it
 * protected.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Sync.Services;
using System.Security.Cryptography;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class CryptoService : ICryptoService
    {
        private readonly ILogger logger;

        public CryptoService(ILogger logger)
        {
            this.logger = logger;
        }

        [Interceptor]
        public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy)
        {
            // Throws CryptographicException when the data or entropy do not match.
            return ProtectedData.Unprotect(encryptedData, optionalEntropy, DataProtectionScope.CurrentUser);
        }

        [Interceptor]
        public object Protect(byte[] userData, byte[] optionalEntropy)
        {

            return ProtectedData.Protect(userData, optionalEntropy, DataProtectionScope.CurrentUser);
        }

        [Interceptor]
        public void GetRandomBytes(byte[] data)
        {
            // Fills the whole array with cryptographically strong random bytes.
            RandomNumberGenerator.Create().GetBytes(data);
        }
    }
}
