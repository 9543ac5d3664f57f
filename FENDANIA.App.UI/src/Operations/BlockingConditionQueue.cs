/*
 * Collects blocking conditions from any thread and shows them one at a time while the window is
 * visible and active. Enqueue takes a lock and rejects duplicate identifiers. A presentation pass
 * holds a single-slot semaphore so two passes never present at once, pulling one condition per
 * iteration under the same lock and dropping any whose relevance check fails.
 */
using System.Collections.Concurrent;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// An in-process library exception presented one at a time on its canonical host.
/// </summary>
public sealed record BlockingCondition
{
    public BlockingCondition(
        Guid id,
        Func<bool> isRelevant,
        Func<CancellationToken, ValueTask> presentAsync)
    {
        Id = id;
        IsRelevant = isRelevant ?? throw new ArgumentNullException(nameof(isRelevant));
        PresentAsync = presentAsync ?? throw new ArgumentNullException(nameof(presentAsync));
    }

    public Guid Id { get; }

    public Func<bool> IsRelevant { get; }

    public Func<CancellationToken, ValueTask> PresentAsync { get; }
}

/// <summary>
/// Retains blocking library exceptions under one presentation semaphore.
/// </summary>
public sealed class BlockingConditionQueue : IBlockingConditionQueue, IDisposable
{
    private readonly object _sync = new();
    private readonly Queue<BlockingCondition> _pending = new();
    /// <summary>
    /// Identifiers are never removed, so an id is accepted once for the queue's lifetime, even
    /// after its condition has been presented or dropped.
    /// </summary>
    private readonly HashSet<Guid> _knownConditionIds = [];
    /// <summary>
    /// Allows one presentation pass at a time; a second caller waits here until the first has
    /// drained the queue.
    /// </summary>
    private readonly SemaphoreSlim _presentationGate = new(1, 1);

    public int PendingCount
    {
        get
        {
            lock (_sync)
            {
                return _pending.Count;
            }
        }
    }

    public bool Enqueue(BlockingCondition condition)
    {
        ArgumentNullException.ThrowIfNull(condition);
        if (condition.Id == Guid.Empty)
        {
            throw new ArgumentException("A blocking condition must have a non-empty identifier.", nameof(condition));
        }

        lock (_sync)
        {
            if (!_knownConditionIds.Add(condition.Id))
            {
                return false;
            }

            _pending.Enqueue(condition);
            return true;
        }
    }

    public async ValueTask PresentPendingAsync(
        bool windowIsVisibleAndActive,
        CancellationToken cancellationToken = default)
    {
        if (!windowIsVisibleAndActive)
        {
            return;
        }

        // A cancelled wait throws OperationCanceledException before anything is presented.
        await _presentationGate.WaitAsync(cancellationToken);
        try
        {
            // The queue is rechecked on each iteration, so conditions enqueued during a pass are
            // shown in the same pass; a condition is removed before it is presented, so one whose
            // presentation throws is not shown again.
            while (TryClaimNext(cancellationToken, out var condition))
            {
                // Relevance is judged at presentation time, not at enqueue time, and an irrelevant
                // condition is discarded.
                if (!condition!.IsRelevant())
                {
                    continue;
                }

                // One library dialog has an irreducible user-wait boundary.
                await condition.PresentAsync(cancellationToken);
            }
        }
        finally
        {
            _presentationGate.Release();
        }
    }

    private bool TryClaimNext(
        CancellationToken cancellationToken,
        out BlockingCondition? condition)
    {
        // Checked before each claim, so a cancellation during a presentation stops the pass before
        // the next condition is removed.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_pending.Count == 0)
            {
                condition = null;
                return false;
            }

            condition = _pending.Dequeue();
            return true;
        }
    }

    public void Dispose()
    {
        _presentationGate.Dispose();
        GC.SuppressFinalize(this);
    }
}
