/*
 * Holds inspection results for 7z headers and folders, plus an exception with two cause flags,
 * `NativeUnavailable` and `ResourceLimit`.
 */
using System;

namespace ZalnoRia.Core.Compression;

internal sealed record SevenZipHeaderInspection(
    bool ContainsAesCoder,
    SevenZipEncodedHeader EncodedHeader);

internal sealed record SevenZipFolderInspection(
    int OutputCount,
    bool ContainsAesCoder,
    SevenZipHeaderCoder[] Coders,
    (int From, int To)[] BindPairs,
    int[] PackedInputs);

internal sealed class SevenZipEncodedHeaderException
    : Exception
{
    /// <summary>
    /// Both flags default to false. No message or inner exception reaches the base, so the flags
    /// are its only cause detail.
    /// </summary>
    public SevenZipEncodedHeaderException(
        bool nativeUnavailable = false,
        bool resourceLimit = false)
    {
        NativeUnavailable = nativeUnavailable;
        ResourceLimit = resourceLimit;
    }

    public bool NativeUnavailable { get; }

    public bool ResourceLimit { get; }
}
