namespace FENDANIA.App.UI.Services;

/// <summary>
/// Passes the fetch service's reports on to the given callbacks.
/// </summary>
public sealed class ResumableFetchObserver : IResumableFetchObserver
{
    private readonly Action<bool> _negotiationChanged;
    private readonly Action<long, long?> _progressChanged;

    public ResumableFetchObserver(Action<bool> negotiationChanged, Action<long, long?> progressChanged)
    {
        _negotiationChanged = negotiationChanged;
        _progressChanged = progressChanged;
    }

    public void SetResumeNegotiating(bool isNegotiating) => _negotiationChanged(isNegotiating);

    public void ReportProgress(long completedBytes, long? totalBytes) => _progressChanged(completedBytes, totalBytes);
}
