/*
 * Protects strings with Windows DPAPI in CurrentUser scope and stores the result as Base64, so
 * only the same Windows user can unprotect it. Empty input maps to empty output, and a different
 * user or damaged data makes Unprotect throw.
 */
using System.Security.Cryptography;
using System.Text;

namespace TermitMc.Core.Security;

public sealed class DpapiPasswordProtector : IPasswordProtector
{
    public string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        var data = Encoding.UTF8.GetBytes(plainText);
        var protectedData = ProtectedData.Protect(data, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    public string Unprotect(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return string.Empty;
        }

        var data = Convert.FromBase64String(cipherText);
        var unprotected = ProtectedData.Unprotect(data, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(unprotected);
    }
}
