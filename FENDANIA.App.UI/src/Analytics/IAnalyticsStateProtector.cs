/*
 * Byte-array protect and unprotect seam, implemented by DpapiAnalyticsStateProtector.
 */
namespace FENDANIA.App.UI.Analytics;

internal interface IAnalyticsStateProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
