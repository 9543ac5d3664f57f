/*
 * An awaitable, cancellable wait for a given retry delay.
 */
namespace FENDANIA.App.UI.Services;

public interface IFetchRetryDelay
{
    Task DelayAsync(
        TimeSpan delay,
        CancellationToken cancellationToken);
}
