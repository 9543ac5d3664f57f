/*
 * Wraps a caller-supplied delegate that opens a download range, plus an optional metadata-refresh
 * delegate, behind IResumableFetchSource, forwarding each call to them unchanged.
 */
using ZalnoRia.Core.Common.Http;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Adapts the app's download client into the generic fetch source contract.
/// </summary>
public sealed class ResumableFetchSource : IResumableFetchSource
{
    private readonly Func<DownloadRangeRequest, CancellationToken, Task<DownloadStreamResponse>> _open;
    /// <summary>
    /// Optional; when null, RefreshMetadataAsync reports NotSupported instead of calling anything.
    /// </summary>
    private readonly Func<CancellationToken, Task<ResumableFetchMetadataRefreshResult>>? _refresh;

    public ResumableFetchSource(
        Func<DownloadRangeRequest, CancellationToken, Task<DownloadStreamResponse>> open,
        Func<CancellationToken, Task<ResumableFetchMetadataRefreshResult>>? refresh = null,
        ResumableFetchCompletionPolicy completionPolicy = ResumableFetchCompletionPolicy.RequireMetadataValidation)
    {
        _open = open;
        _refresh = refresh;
        CompletionPolicy = completionPolicy;
    }

    public ResumableFetchCompletionPolicy CompletionPolicy { get; }

    /// <summary>
    /// Only the request's Range reaches the delegate.
    /// </summary>
    public Task<DownloadStreamResponse> OpenAsync(
        ResumableFetchOpenRequest request,
        CancellationToken cancellationToken) => _open(request.Range, cancellationToken);

    /// <summary>
    /// Falls back to a completed NotSupported result when no refresh delegate was given; a delegate
    /// that returns a null task also falls back, because ?? tests the task itself.
    /// </summary>
    public Task<ResumableFetchMetadataRefreshResult> RefreshMetadataAsync(CancellationToken cancellationToken) =>
        _refresh?.Invoke(cancellationToken) ?? Task.FromResult(ResumableFetchMetadataRefreshResult.NotSupported);
}
