namespace FENDANIA.App.UI.Services;

/// <summary>
/// One download for the fetch service. RetryBudgetMilliseconds is the total time the service may
/// wait between attempts after a retryable failure; 0 means a failure is not retried.
/// </summary>
public sealed record ResumableFetchRequest(
    ResumableFetchIdentity Identity,
    string FinalPath,
    int RetryBudgetMilliseconds,
    IResumableFetchSource Source,
    IResumableFetchObserver Observer,
    ClientDeliveryRoute Route);
