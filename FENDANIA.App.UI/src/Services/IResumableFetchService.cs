/*
 * Downloads a resumable fetch request; the call is awaitable and cancellable.
 */
namespace FENDANIA.App.UI.Services;

public interface IResumableFetchService
{
    Task DownloadAsync(
        ResumableFetchRequest request,
        CancellationToken ct);
}
