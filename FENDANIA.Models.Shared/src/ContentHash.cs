using System.Security.Cryptography;

namespace FENDANIA.Models.Shared;

/// <summary>A package's hash: the algorithm and its lowercase hex value.</summary>
public sealed record ContentHash(ContentHashAlgorithm Algorithm, string Value)
{
    /// <summary>A known algorithm and a hex value of that algorithm's length.</summary>
    public bool IsValid => Algorithm switch
    {
        ContentHashAlgorithm.MD5 => IsHex(Value, 32),
        ContentHashAlgorithm.Sha256 => IsHex(Value, 64),
        _ => false,
    };

    /// <summary>"md5:…" or "sha256:…", for logs.</summary>
    public string Identity => $"{Algorithm.ToString().ToLowerInvariant()}:{Value}";

    /// <summary>The hash to check a download against when only the retired MD5 value is known; null when it isn't a valid MD5.</summary>
    public static ContentHash? SelectPreferred(string? hashValue)
    {
        var md5 = new ContentHash(ContentHashAlgorithm.MD5, hashValue?.Trim().ToLowerInvariant() ?? string.Empty);
        return md5.IsValid ? md5 : null;
    }

    private static bool IsHex(string? value, int length) => value?.Length == length && value.All(Uri.IsHexDigit);
}

/// <summary>Both hashes of one file, lowercase hex.</summary>
public sealed record ContentHashes(string Md5, string Sha256);

public static class ContentHashExtensions
{
    /// <summary>Reads the file once and hashes it with MD5 and SHA-256.</summary>
    public static async Task<ContentHashes> CalculateContentHashesAsync(this string file, CancellationToken ct)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            md5.AppendData(buffer, 0, read);
            sha256.AppendData(buffer, 0, read);
        }

        return new ContentHashes(
            Convert.ToHexStringLower(md5.GetHashAndReset()),
            Convert.ToHexStringLower(sha256.GetHashAndReset()));
    }
}
