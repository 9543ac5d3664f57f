/*
 * Gate for foreground activity. A caller enters to get a disposable lease, or takes an idle lease
 * by trying or by awaiting. EnterFromIdleLease turns an idle lease into an entry.
 */
namespace FENDANIA.App.UI.Services;

public interface IForegroundActivityGate
{
    bool IsIdle { get; }

    Task<IDisposable> EnterAsync(CancellationToken ct);

    IDisposable? TryAcquireIdleLease();

    Task<IDisposable> AcquireIdleLeaseAsync(CancellationToken ct);

    IDisposable EnterFromIdleLease(IDisposable idleLease);
}
