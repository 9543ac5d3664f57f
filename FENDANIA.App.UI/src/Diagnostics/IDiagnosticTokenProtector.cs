/*
 * Byte-array protect and unprotect contract for diagnostic token data.
 */
using System.Security.Cryptography;

namespace FENDANIA.App.UI.Diagnostics;

internal interface IDiagnosticTokenProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
