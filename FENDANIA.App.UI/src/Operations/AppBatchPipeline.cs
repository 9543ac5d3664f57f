/*
 * Runs a batch as a two-stage pipeline. A producer fetches items one after another in list order
 * and passes each successful fetch through a single-reader channel to a consumer that applies them
 * one at a time, so at most one fetch and one apply run at once. Each item has a small lock-free
 * state machine that the producer, the consumer and a cancellation callback race on with
 * compare-and-swap, which keeps every item's terminal callback to at most one call. Cancellation
 * sweeps queued items to Cancelled at once but leaves a running apply to finish and report itself.
 * Exceptions from both roles and from the sweep are collected, deduplicated and rethrown only
 * after both roles have settled.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Services;
using System.Threading.Channels;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Composes app-batch Fetch and apply through a serialized channel.
/// </summary>
internal static class AppBatchPipeline
{
    /// <summary>
    /// Pulls one item from the iterator at a time, transfers each downloaded item to the serialized
    /// apply worker, and preserves Fetch-Apply ordering per item. Transfer occurs only after Fetch succeeds.
    /// </summary>
    public static async Task ExecuteAsync<TItem>(
        IReadOnlyList<TItem> items,
        Func<TItem, CancellationToken, Task<AppBatchStageResult>> fetchAsync,
        Func<TItem, CancellationToken, Task<AppBatchStageResult>>? applyAsync,
        Action<TItem, AppBatchTerminalResult> recordTerminal,
        CancellationToken cancellationToken,
        Action<TItem>? recordCancelling = null,
        Action<ForegroundOperationCancellationKind>? requestCancellation = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(fetchAsync);
        ArgumentNullException.ThrowIfNull(recordTerminal);
        // A no-op default lets the consumer escalate without a null check.
        requestCancellation ??= _ => { };
        // An empty batch returns before any callback is registered, so nothing is recorded.
        if (items.Count == 0)
        {
            return;
        }

        // Wrappers are created up front so the sweep and the final pass below can reach every
        // item, including ones not yet fetched.
        var work = items
            .Select(item => new PipelineWorkItem<TItem>(item))
            .ToArray();
        // Unbounded means the producer's write never waits for the consumer, so fetching the next
        // item overlaps applying the previous one; asynchronous continuations keep a write from
        // running the consumer's loop inline on the producer.
        var channel = Channel.CreateUnbounded<PipelineWorkItem<TItem>>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        });
        // Concurrent because the sweep can run on the cancelling thread while this method is
        // awaiting.
        var sweepFailures = new ConcurrentQueue<Exception>();
        // If the token is already cancelled, Register runs the sweep synchronously here, so every
        // item becomes Cancelled at the Fetch stage before either role starts; otherwise the sweep
        // runs on whichever thread cancels.
        var cancellationSweep = cancellationToken.Register(() =>
            SweepQueuedAsCancelled(work, recordTerminal, sweepFailures, recordCancelling, cancellationToken));
        Exception?[] exceptions;
        try
        {
            // Without an apply stage there is no consumer, and the producer records each fetch
            // result as final.
            var consumer = applyAsync is null
                ? Task.CompletedTask
                : ConsumeAsync(
                    channel.Reader,
                    applyAsync!,
                    recordTerminal,
                    requestCancellation,
                    cancellationToken);
            var producer = ProduceAsync(
                work,
                channel.Writer,
                fetchAsync,
                applyAsync is not null,
                recordTerminal,
                cancellationToken);
            // Each role's fault is turned into a returned value, so WhenAll waits for both and
            // both exceptions are kept for the resolution below.
            var capturedExceptions = new[]
            {
                CaptureExceptionAsync(producer),
                CaptureExceptionAsync(consumer)
            };
            exceptions = await Task.WhenAll(capturedExceptions);
        }
        finally
        {
            // Disposing the registration waits for a sweep already running on another thread, so
            // sweepFailures is complete before it is read.
            await cancellationSweep.DisposeAsync();
        }

        // The order is producer, consumer, then sweep failures, which decides which exception is
        // returned when only cancellations are present.
        IReadOnlyList<Exception?> pipelineExceptions = [.. exceptions, .. sweepFailures];
        var pipelineException = ResolvePipelineException(pipelineExceptions, cancellationToken);
        if (pipelineException is not null)
        {
            // After a cancelled run, items that no role or sweep finished are recorded as
            // Cancelled at their current stage; RecordTerminal skips any that became terminal
            // meanwhile.
            if (cancellationToken.IsCancellationRequested)
            {
                foreach (var item in work.Where(item => !item.IsTerminal))
                {
                    RecordTerminal(
                        item,
                        AppBatchTerminalResult.Cancelled(
                            item.Stage,
                            new OperationCanceledException(cancellationToken),
                            ForegroundOperationCancellationKind.None),
                        recordTerminal);
                }
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            ExceptionDispatchInfo.Capture(pipelineException).Throw();
        }
    }

    /// <summary>
    /// Interprets installer exits after the user has not cancelled, without crossing a dialog wait boundary.
    /// </summary>
    public static void ThrowIfCancellationCausedFailure(
        bool succeeded,
        CancellationToken cancellationToken)
    {
        // A successful exit is accepted even if cancellation was requested meanwhile; only a
        // failed exit is reinterpreted, throwing OperationCanceledException when the token is
        // cancelled and otherwise returning so the caller handles the failure.
        if (!succeeded)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Maps an apply outcome to a stage result: completion carries no failure, the two cancellation
    /// outcomes carry an OperationCanceledException, and Failed defers to the caller's factory so
    /// it can attach its own exception; an undefined enum value throws.
    /// </summary>
    public static AppBatchStageResult FromApplyResult(
        AppPackageApplyResult result,
        Func<AppBatchStageResult> createFailure)
    {
        ArgumentNullException.ThrowIfNull(createFailure);
        return result switch
        {
            AppPackageApplyResult.Completed => AppBatchStageResult.Completed,
            AppPackageApplyResult.InstallerCancelled => AppBatchStageResult.InstallerCancelled(
                new OperationCanceledException("The vendor installer cancelled its own row.")),
            AppPackageApplyResult.UserCancelled => AppBatchStageResult.UserCancelled(
                new OperationCanceledException("The user cancelled the installer operation.")),
            AppPackageApplyResult.Failed => createFailure(),
            _ => throw new ArgumentOutOfRangeException(nameof(result))
        };
    }

    /// <summary>
    /// Runs as the token's cancellation callback. For each item it tries, in order, to finish a
    /// queued item as Cancelled, to mark a running apply as Cancelling, and, only when there is no
    /// recordCancelling callback, to finish a running fetch at once. The compare-and-swap in each
    /// step means only one of the sweep, producer or consumer wins a given item.
    /// </summary>
    private static void SweepQueuedAsCancelled<TItem>(
        IReadOnlyList<PipelineWorkItem<TItem>> work,
        Action<TItem, AppBatchTerminalResult> recordTerminal,
        ConcurrentQueue<Exception> sweepFailures,
        Action<TItem>? recordCancelling,
        CancellationToken cancellationToken)
    {
        foreach (var item in work)
        {
            // Queued covers items never started, with stage Fetch, and fetched items waiting in
            // the channel, with stage Apply; either role later skips these because TryStart fails.
            if (item.TryTerminalizeQueued())
            {
                try
                {
                    recordTerminal(
                        item.Item,
                        AppBatchTerminalResult.Cancelled(
                            item.Stage,
                            new OperationCanceledException(cancellationToken),
                            ForegroundOperationCancellationKind.None));
                }
                catch (Exception ex)
                {
                    // Cancellation must keep sweeping the rest of the batch; every failure is propagated later.
                    sweepFailures.Enqueue(ex);
                }

                continue;
            }

            // A running apply item is marked Cancelling here and the apply worker records its terminal result;
            // otherwise the producer observes the cancelled token at its next boundary during Fetch.
            if (item.TryMarkCancelling(AppBatchStage.Apply))
            {
                if (recordCancelling is not null)
                {
                    try
                    {
                        recordCancelling(item.Item);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation must keep sweeping the rest of the batch; every failure is propagated later.
                        sweepFailures.Enqueue(ex);
                    }
                }
            }
            else if (recordCancelling is null && item.TryTerminalizeRunningBeforeApply(out var stage))
            {
                // Guard tests and other state-only callers observe immediate cancellation. The registered
                // production sweep leaves the running worker to preserve the one-active-installer invariant.
                try
                {
                    recordTerminal(item.Item, AppBatchTerminalResult.Cancelled(
                        stage,
                        new OperationCanceledException(cancellationToken),
                        ForegroundOperationCancellationKind.None));
                }
                catch (Exception ex)
                {
                    // Cancellation must keep sweeping the rest of the batch; every failure is propagated later.
                    sweepFailures.Enqueue(ex);
                }
            }
        }
    }

    /// <summary>
    /// A fetch failure is recorded and the loop moves on, while a cancelled fetch is recorded and
    /// then thrown, which ends production; completing the writer in finally lets the consumer's
    /// read loop end either way.
    /// </summary>
    private static async Task ProduceAsync<TItem>(
        IReadOnlyList<PipelineWorkItem<TItem>> work,
        ChannelWriter<PipelineWorkItem<TItem>> writer,
        Func<TItem, CancellationToken, Task<AppBatchStageResult>> fetchAsync,
        bool hasApplyStage,
        Action<TItem, AppBatchTerminalResult> recordTerminal,
        CancellationToken cancellationToken)
    {
        try
        {
            foreach (var item in work)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Fails for items the sweep has already made terminal, which are skipped without
                // fetching.
                if (!item.TryStart(AppBatchStage.Fetch))
                {
                    continue;
                }

                var result = await InvokeStageAsync(item.Item, AppBatchStage.Fetch, fetchAsync, cancellationToken);
                // A fetch that finished after cancellation is still reported as Cancelled, so the
                // item is never handed to apply.
                if (cancellationToken.IsCancellationRequested)
                {
                    result = AppBatchTerminalResult.Cancelled(
                        AppBatchStage.Fetch,
                        new OperationCanceledException(cancellationToken),
                        ForegroundOperationCancellationKind.None);
                }

                if (result.State == AppBatchTerminalState.Cancelled)
                {
                    RecordTerminal(item, result, recordTerminal);
                    // Throwing stops fetching the rest of the batch.
                    ExceptionDispatchInfo.Capture(result.Failure).Throw();
                }

                if (result.State == AppBatchTerminalState.Failed)
                {
                    RecordTerminal(item, result, recordTerminal);
                    continue;
                }

                // With no apply stage, a successful fetch is the item's final result, recorded as
                // Completed at Fetch.
                if (!hasApplyStage)
                {
                    RecordTerminal(item, result, recordTerminal);
                    continue;
                }

                // Stage becomes Apply and the state returns to Queued before the write, so the
                // consumer's TryStart can claim it, and a sweep in between records it as Cancelled
                // at Apply.
                item.CompleteStage(AppBatchStage.Apply);
                // On an unbounded channel this write does not wait for the consumer; it throws if
                // the token is already cancelled.
                await writer.WriteAsync(item, cancellationToken);
            }
        }
        finally
        {
            writer.TryComplete();
        }
    }

    /// <summary>
    /// Applies items one at a time in channel order, so at most one apply runs at once.
    /// </summary>
    private static async Task ConsumeAsync<TItem>(
        ChannelReader<PipelineWorkItem<TItem>> reader,
        Func<TItem, CancellationToken, Task<AppBatchStageResult>> applyAsync,
        Action<TItem, AppBatchTerminalResult> recordTerminal,
        Action<ForegroundOperationCancellationKind> requestCancellation,
        CancellationToken cancellationToken)
    {
        // Reading ignores the token, so the loop drains until the producer completes the writer;
        // cancelled items are skipped because the sweep already made them terminal and TryStart
        // fails.
        await foreach (var item in reader.ReadAllAsync(CancellationToken.None))
        {
            if (!item.TryStart(AppBatchStage.Apply))
            {
                continue;
            }

            var result = await InvokeStageAsync(item.Item, AppBatchStage.Apply, applyAsync, cancellationToken);
            // IsCancelling means the sweep flagged this apply while it ran, so its result is
            // replaced by Cancelled even if the apply reported success.
            if (item.IsCancelling || cancellationToken.IsCancellationRequested)
            {
                result = AppBatchTerminalResult.Cancelled(
                    AppBatchStage.Apply,
                    new OperationCanceledException(cancellationToken),
                    ForegroundOperationCancellationKind.None);
            }

            RecordTerminal(item, result, recordTerminal);
            // The token has been observed after apply returns. Never await a UI wait with that token.
            if (result.RequestedCancellation != ForegroundOperationCancellationKind.None)
            {
                // A user cancellation, or a failure that cancels the batch, escalates to the whole batch
                // through the caller's callback, then throws if that already cancelled the token.
                requestCancellation(result.RequestedCancellation);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A row cancellation that neither requests batch cancellation nor coincides with a
            // cancelled token is recorded, and the loop continues with the next item; otherwise
            // the consumer stops by throwing.
            if (result.State == AppBatchTerminalState.Cancelled
                && (result.RequestedCancellation != ForegroundOperationCancellationKind.None
                    || cancellationToken.IsCancellationRequested))
            {
                ExceptionDispatchInfo.Capture(result.Failure).Throw();
            }
        }
    }

    /// <summary>
    /// Converts a stage's outcome into a terminal result without throwing. The switch arms are
    /// tried in order, so a result that is both a row cancellation and a user request becomes a row
    /// cancellation with no requested kind. Any other failure becomes Failed and keeps its
    /// requested cancellation kind so the consumer can still escalate it. Thrown exceptions become
    /// Cancelled when the classifier ties them to the token, and Failed with an inferred
    /// expectation otherwise.
    /// </summary>
    private static async Task<AppBatchTerminalResult> InvokeStageAsync<TItem>(
        TItem item,
        AppBatchStage stage,
        Func<TItem, CancellationToken, Task<AppBatchStageResult>> stageAsync,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await stageAsync(item, cancellationToken);
            return result switch
            {
                { Failure: null } => AppBatchTerminalResult.Completed(stage),
                { IsRowCancellation: true } => AppBatchTerminalResult.Cancelled(
                    stage,
                    result.Failure!,
                    ForegroundOperationCancellationKind.None),
                { RequestedCancellation: ForegroundOperationCancellationKind.User } => AppBatchTerminalResult.Cancelled(
                    stage,
                    result.Failure!,
                    ForegroundOperationCancellationKind.User),
                _ => AppBatchTerminalResult.Failed(
                    stage,
                    result.Failure!,
                    result.FailureExpectation,
                    result.FailureOccurrence) with { RequestedCancellation = result.RequestedCancellation }
            };
        }
        catch (Exception ex) when (CancellationClassifier.RepresentsCancellation(ex, cancellationToken))
        {
            return AppBatchTerminalResult.Cancelled(
                stage,
                ex,
                ForegroundOperationCancellationKind.None);
        }
        catch (Exception ex)
        {
            return AppBatchTerminalResult.Failed(stage, ex, FailureExpectation.Infer);
        }
    }

    private static void RecordTerminal<TItem>(
        PipelineWorkItem<TItem> item,
        AppBatchTerminalResult result,
        Action<TItem, AppBatchTerminalResult> recordTerminal)
    {
        // Only the caller that moves the item into Terminal reports it; every path into Terminal
        // is a compare-and-swap, so each item's callback runs at most once.
        if (item.TrySetTerminal())
        {
            recordTerminal(item.Item, result);
        }
    }

    /// <summary>
    /// Captures a role task exception without dispatching it until both roles have settled.
    /// </summary>
    private static async Task<Exception?> CaptureExceptionAsync(Task task)
    {
        try
        {
            await task;
            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    /// <summary>
    /// Selects the role exception to propagate from the two queue-owning roles.
    /// Non-cancellation exceptions are deduplicated by their failure occurrence.
    /// </summary>
    private static Exception? ResolvePipelineException(
        IReadOnlyList<Exception?> pipelineExceptions,
        CancellationToken cancellationToken)
    {
        var distinctExceptions = new List<(Exception Exception, FailureOccurrence Occurrence)>();
        foreach (var exception in pipelineExceptions)
        {
            // Cancellations tied to the token are not counted as failures, so they never end up
            // inside an AggregateException.
            if (exception is null
                || CancellationClassifier.RepresentsCancellation(exception, cancellationToken))
            {
                continue;
            }

            var occurrence = FailureOccurrence.For(exception);
            // Keeps the first exception seen for each occurrence id, in producer, consumer, sweep
            // order.
            if (distinctExceptions.All(failure => failure.Occurrence.Id != occurrence.Id))
            {
                distinctExceptions.Add((exception, occurrence));
            }
        }

        // Example: a lone producer cancellation gives zero distinct entries, so that cancellation
        // is returned. The same occurrence reported by producer and consumer collapses to one
        // entry and is rethrown alone. Two different occurrences become an AggregateException. All
        // nulls return null, and ExecuteAsync completes normally.
        return distinctExceptions.Count switch
        {
            0 => pipelineExceptions.FirstOrDefault(exception => exception is not null),
            1 => distinctExceptions[0].Exception,
            _ => new AggregateException(
                "The app-batch Fetch and apply workers failed concurrently.",
                distinctExceptions.Select(failure => failure.Exception))
        };
    }

    /// <summary>
    /// Holds one item's state and stage as ints read and written with Volatile and Interlocked,
    /// because the producer, the consumer and the cancellation callback touch it on different
    /// threads. TryStart moves it from Queued to Running, CompleteStage moves it back to Queued,
    /// and the sweep moves it from Running to Cancelling during Apply. Any state can move into
    /// Terminal, and Terminal is never left.
    /// </summary>
    private sealed class PipelineWorkItem<TItem>(TItem item)
    {
        private const int Queued = 0;
        private const int Running = 1;
        private const int Cancelling = 2;
        private const int Terminal = 3;

        private int _state = Queued;
        private int _stage = (int)AppBatchStage.Fetch;

        public TItem Item => item;

        public AppBatchStage Stage => (AppBatchStage)Volatile.Read(ref _stage);

        public bool IsTerminal => Volatile.Read(ref _state) == Terminal;
        public bool IsCancelling => Volatile.Read(ref _state) == Cancelling;

        public bool TryStart(AppBatchStage stage)
        {
            if (Interlocked.CompareExchange(ref _state, Running, Queued) != Queued)
            {
                return false;
            }

            Volatile.Write(ref _stage, (int)stage);
            return true;
        }

        public void CompleteStage(AppBatchStage nextStage)
        {
            // Move to the next stage without making the item terminal.
            Volatile.Write(ref _stage, (int)nextStage);
            // If another thread has changed the state away from Running, to Cancelling or
            // Terminal, the compare-and-swap leaves that state in place instead of requeuing.
            Interlocked.CompareExchange(ref _state, Queued, Running);
        }

        public bool TrySetTerminal()
        {
            // Retries when the state changes between the read and the compare-and-swap, so a
            // concurrent move such as Running to Cancelling does not lose the terminal claim.
            while (true)
            {
                var current = Volatile.Read(ref _state);
                if (current == Terminal)
                {
                    return false;
                }

                if (Interlocked.CompareExchange(ref _state, Terminal, current) == current)
                {
                    return true;
                }
            }
        }

        public bool TryTerminalizeQueued()
            => Interlocked.CompareExchange(ref _state, Terminal, Queued) == Queued;

        public bool TryMarkCancelling(AppBatchStage stage)
            => Stage == stage && Interlocked.CompareExchange(ref _state, Cancelling, Running) == Running;

        public bool TryTerminalizeRunningBeforeApply(out AppBatchStage stage)
        {
            // Returns the stage it read so the caller records Cancelled at that stage; running
            // applies are refused.
            stage = Stage;
            return stage != AppBatchStage.Apply
                && Interlocked.CompareExchange(ref _state, Terminal, Running) == Running;
        }
    }
}
