using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// What a fetch source is asked to open: the bytes from Range.Start on, for the identity being
/// fetched, with the validator of the partial file in Range.IfRange when resuming.
/// </summary>
public sealed record ResumableFetchOpenRequest(
    ResumableFetchIdentity Identity,
    DownloadRangeRequest Range);
