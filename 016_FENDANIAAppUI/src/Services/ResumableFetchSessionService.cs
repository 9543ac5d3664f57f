#nullable enable

using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace FENDANIA.App.UI.Services
{
    /// <summary>
    /// Candidate for resuming a fetch.
    /// </summary>
    public sealed record ResumableFetchCandidate(
        ResumableFetchIdentity Identity,
        string PartialPath,
        string SidecarPath,
        long Length,
        string? ETag,
        DateTimeOffset? LastModified);

    /// <summary>
    /// Inventory of partial downloads.
    /// </summary>
    public sealed record PartialDownloadInventory(int ItemCount, long Bytes);

    /// <summary>
    /// Result from deleting all.
    /// </summary>
    public sealed record PartialDeleteResult(int DeletedFileCount, long BytesReclaimed, int FailureCount);
}
