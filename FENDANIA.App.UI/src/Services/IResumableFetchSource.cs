/*
 * Source for resumable fetches. It exposes a completion policy, an open call that returns a
 * download stream response for a request, and a cancellable metadata refresh.
 */
using ZalnoRia.Core.Common.Http;

namespace FENDANIA.App.UI.Services;

public interface IResumableFetchSource
{
    ResumableFetchCompletionPolicy CompletionPolicy { get; }

    Task<DownloadStreamResponse> OpenAsync(
        ResumableFetchOpenRequest request,
        CancellationToken cancellationToken);

    Task<ResumableFetchMetadataRefreshResult> RefreshMetadataAsync(
        CancellationToken cancellationToken);
}
