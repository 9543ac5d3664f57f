namespace FENDANIA.App.UI.Services;

/// <summary>
/// The outcome of asking a fetch source for fresh metadata; Identity is set only when Refreshed.
/// </summary>
public sealed record ResumableFetchMetadataRefreshResult(
    ResumableFetchMetadataRefreshStatus Status,
    ResumableFetchIdentity? Identity)
{
    public static ResumableFetchMetadataRefreshResult NotSupported { get; } =
        new(ResumableFetchMetadataRefreshStatus.NotSupported, null);

    public static ResumableFetchMetadataRefreshResult Unavailable { get; } =
        new(ResumableFetchMetadataRefreshStatus.Unavailable, null);

    public static ResumableFetchMetadataRefreshResult Refreshed(ResumableFetchIdentity identity) =>
        new(ResumableFetchMetadataRefreshStatus.Refreshed, identity);
}
