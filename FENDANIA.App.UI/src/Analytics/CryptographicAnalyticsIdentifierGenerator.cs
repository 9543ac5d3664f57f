/*
 * Builds analytics identifiers from 32 cryptographically random bytes in unpadded base64url, the
 * 43-character form IsValidIdentifier accepts, through one shared instance.
 */
using System;
using System.Security.Cryptography;

namespace FENDANIA.App.UI.Analytics;

/// <summary>Generates a 256-bit random, non-derived analytics identifier.</summary>
public sealed class CryptographicAnalyticsIdentifierGenerator : IAnalyticsIdentifierGenerator
{
    private CryptographicAnalyticsIdentifierGenerator()
    {
    }

    public static CryptographicAnalyticsIdentifierGenerator Instance { get; } = new();

    public string Create()
    {
        Span<byte> entropy = stackalloc byte[32];
        RandomNumberGenerator.Fill(entropy);
        // Trimming the single '=' and swapping '+' and '/' leaves 43 URL-safe characters.
        var encoded = Convert.ToBase64String(entropy, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        return encoded;
    }
}
