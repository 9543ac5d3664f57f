using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// What one resumable fetch downloads: the package, its expected hash and length, and the file
/// name it gets under the download root. A partial file is kept only for the same identity.
/// </summary>
public sealed record ResumableFetchIdentity(
    Guid PackageUid,
    string HashValue,
    long ExpectedLength,
    string FileName,
    string DownloadRoot,
    ContentHashAlgorithm HashAlgorithm)
{
    /// <summary>
    /// Only a known length and a valid hash can vouch for bytes joined from several attempts, so
    /// only then is a partial file resumed and the hash checked before the file is promoted.
    /// Otherwise every attempt starts from zero and the caller checks the finished file.
    /// </summary>
    public bool CanResume => ExpectedLength > 0 && new ContentHash(HashAlgorithm, HashValue).IsValid;
}
