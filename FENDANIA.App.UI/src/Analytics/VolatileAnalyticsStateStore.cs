/*
 * Keeps the last saved state in a field, starting from Empty. Load returns that same record and
 * Save replaces it, each checking cancellation first. There is no locking or validation, and the
 * state ends with the instance.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Analytics;

/// <summary>An in-memory store for unpackaged runs and tests.</summary>
public sealed class VolatileAnalyticsStateStore : IAnalyticsStateStore
{
    private AnalyticsLocalState _state = AnalyticsLocalState.Empty;

    public Task<AnalyticsLocalState> LoadAsync(CancellationToken cancellationToken)
        => cancellationToken.IsCancellationRequested
            ? Task.FromCanceled<AnalyticsLocalState>(cancellationToken)
            : Task.FromResult(_state);

    public Task SaveAsync(AnalyticsLocalState state, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _state = state;
        return Task.CompletedTask;
    }
}
