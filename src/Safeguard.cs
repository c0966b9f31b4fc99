using System;
using System.ServiceModel;
using System.Security.Cryptography;

namespace Torritix.Obviria.Storage
{
    /// <summary>
    /// This class acts as requisition channel for making required protection key operations using elevated privilege system account
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public sealed class Safeguard : ISafeguard
    {
        /// <summary>
        /// CurrentUser scope ties the encrypted bytes to the account running this service, not to
        /// the calling client.
        /// </summary>
        public byte[] Protect(byte[] unprotectedData, byte[] entropy = null)
        {
            return ProtectedData.Protect(unprotectedData, entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] protectedData, byte[] entropy = null)
        {
            // Null or empty input gives an empty array rather than an exception.
            if (protectedData == null || protectedData.Length == 0)
            {
                return new byte[] { };
            }

            return ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
        }
    }
}
