using System.Security.Cryptography;
using System.Text;

namespace ZalnoRia.Core.Compression;

internal static partial class SevenZipEncodedHeaderDecoder
{
    /// <summary>The highest key-derivation cost accepted (2^24 hash rounds); 63 means no hashing.</summary>
    private const int MaximumAesCyclesPower = 24;

    /// <summary>
    /// Decrypts a 7zAES coder's input with AES-256-CBC. The properties hold the cycles power in the
    /// low six bits of the first byte, then the salt and IV sizes (the high bits of the first byte
    /// add one to each, the second byte's nibbles give the rest) followed by the salt and the IV.
    /// </summary>
    private static byte[] DecodeAes(
        byte[] data,
        int outputSize,
        byte[] properties,
        string? password,
        CancellationToken cancellationToken)
    {
        if (password is null || properties.Length == 0)
            throw new SevenZipEncodedHeaderException();

        var cyclesPower = properties[0] & 0x3F;
        var saltSize = 0;
        var ivSize = 0;
        if ((properties[0] & 0xC0) != 0)
        {
            if (properties.Length < 2)
                throw new SevenZipEncodedHeaderException();
            saltSize = ((properties[0] >> 7) & 1) + (properties[1] >> 4);
            ivSize = ((properties[0] >> 6) & 1) + (properties[1] & 0x0F);
            if (properties.Length != 2 + saltSize + ivSize || ivSize > 16)
                throw new SevenZipEncodedHeaderException();
        }
        if (cyclesPower > MaximumAesCyclesPower && cyclesPower != 63)
            throw new SevenZipEncodedHeaderException(resourceLimit: true);
        if (data.Length % 16 != 0 || data.Length < outputSize)
            throw new SevenZipEncodedHeaderException();

        var salt = properties.AsSpan(2, saltSize);
        var iv = new byte[16];
        properties.AsSpan(2 + saltSize, ivSize).CopyTo(iv);
        var passwordBytes = Encoding.Unicode.GetBytes(password);
        var key = new byte[32];
        try
        {
            DeriveAesKey(cyclesPower, salt, passwordBytes, key, cancellationToken);
            using var aes = Aes.Create();
            aes.Key = key;
            var plain = aes.DecryptCbc(data, iv, PaddingMode.None);
            return plain.Length == outputSize ? plain : plain[..outputSize];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
