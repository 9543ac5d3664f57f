/*
 * Receives the resume negotiation state and byte progress; the total byte count may be null.
 */
namespace FENDANIA.App.UI.Services;

public interface IResumableFetchObserver
{
    void SetResumeNegotiating(bool isNegotiating);

    void ReportProgress(
        long completedBytes,
        long? totalBytes);
}
