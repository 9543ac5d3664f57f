/*
 * Provides inert singleton implementations of the diagnostic services for use when diagnostics are
 * turned off: nothing is queued or deleted, and every task completes at once. Private constructors
 * leave Instance as the only object of each type.
 */
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

public sealed class NullFailureReporter : IFailureReporter
{
    private NullFailureReporter()
    {
    }

    public static NullFailureReporter Instance { get; } = new();

    public bool TryQueue(FailureContext failure)
    {
        // Null is still rejected, as the real reporter does, so callers see the same argument
        // contract. Returning false reports that nothing was queued.
        ArgumentNullException.ThrowIfNull(failure);
        return false;
    }
}

public sealed class NullDiagnosticDeliveryQueue : IDiagnosticDeliveryQueue, IAsyncDisposable
{
    private NullDiagnosticDeliveryQueue()
    {
    }

    public static NullDiagnosticDeliveryQueue Instance { get; } = new();
    /// <summary>
    /// Every report is declined, which DiagnosticFailureReporter treats as a refused enqueue.
    /// </summary>
    public bool TryEnqueue(DiagnosticReportRequest report) => false;
    public Task DrainAsync(CancellationToken ct) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class NullDiagnosticDeletionRetryService : IDiagnosticDeletionRetryService, IAsyncDisposable
{
    private NullDiagnosticDeletionRetryService()
    {
    }

    public static NullDiagnosticDeletionRetryService Instance { get; } = new();
    /// <summary>
    /// Completing immediately lets startup and deletion-recording waits finish at once.
    /// </summary>
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task RequestDeletionOfAllReportsAsync(CancellationToken ct) => Task.CompletedTask;
    public Task DrainAsync(CancellationToken ct) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class NullDiagnosticLifecycleService : IDiagnosticLifecycleService
{
    private NullDiagnosticLifecycleService()
    {
    }

    public static NullDiagnosticLifecycleService Instance { get; } = new();
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task WhenDeletionRequestRecordedAsync(CancellationToken ct) => Task.CompletedTask;
}
