/*
 * Encrypts and decrypts state bytes with Windows DPAPI in CurrentUser scope without extra entropy,
 * so only the same Windows user account can unprotect them.
 */
using System.Security.Cryptography;

namespace FENDANIA.App.UI.Analytics;

internal sealed class DpapiAnalyticsStateProtector : IAnalyticsStateProtector
{
    private DpapiAnalyticsStateProtector()
    {
    }

    public static DpapiAnalyticsStateProtector Instance { get; } = new();

    public byte[] Protect(byte[] plaintext)
        => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] ciphertext)
        => ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
}
