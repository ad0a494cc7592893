using System;
using System.Security.Cryptography;
using System.Text;

namespace Toolbox
{
    /// <summary>
    /// Keeps passwords, webhook addresses and tokens in the settings encrypted for the current
    /// Windows user (DPAPI), as Base64 text.
    /// </summary>
    internal static class BackuperSecretStore
    {
        internal static string Protect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Text that is not protected data of this user gives "", so a damaged setting shows as
        /// empty instead of stopping the form that reads it.
        /// </summary>
        internal static string Unprotect(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
