namespace ZalnoRia.Core.Common.Threading {
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Coalescing async work runner. <see cref="Trigger"/> marks the next run
    /// pending; a pump task loops while pending and never runs two operations
    /// concurrently. Triggers that arrive during a run set the flag again and
    /// produce exactly one more run, then the pump idles. N triggers → the
    /// operation runs once more; zero triggers → zero runs.
    /// <para>
    /// <see cref="SupersedeAsync"/> additionally cancels the in-flight run. The
    /// returned task completes after a run that picked up the request has finished,
    /// or when the pump goes idle.
    /// </para>
    /// <para>
    /// <see cref="DrainAsync"/> returns a task that completes when the pump has no
    /// outstanding work.
    /// </para>
    /// </summary>
    /// <remarks>
    /// All state is guarded by an internal lock. The pump runs on the thread pool,
    /// started via <see cref="Task.Run(System.Func{Task})"/>.
    /// Exceptions thrown by the operation are swallowed in the pump so the pump never
    /// faults; supersede callers must not rely on rethrow.
    /// </remarks>
    public sealed class CoalescingRunner : IDisposable {
        private readonly Func<CancellationToken, Task> _operation;
        private readonly object _gate = new();

        private bool _pending;
        private bool _pumpRunning;
        private bool _disposed;
        private CancellationTokenSource? _runCts;
        private TaskCompletionSource<bool>? _supersedeTcs;
        private TaskCompletionSource<bool>? _drainTcs;

        public CoalescingRunner(Func<CancellationToken, Task> operation) {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        }

        /// <summary>
        /// Signals that the next run is pending.
        /// </summary>
        public void Trigger() {
            lock (_gate) {
                if (_disposed) {
                    return;
                }

                _pending = true;
                EnsurePumpNoLock();
            }
        }

        /// <summary>
        /// Signals that the next run is pending, cancels the in-flight run, and
        /// completes when a run that picked up the request has finished.
        /// </summary>
        public Task SupersedeAsync() {
            lock (_gate) {
                if (_disposed) {
                    return Task.CompletedTask;
                }

                _pending = true;
                // Cancelling the live token ends the current run early; the pump then starts a
                // fresh run because the pending flag was just set.
                _runCts?.Cancel();

                // Concurrent supersede calls share one completion source, so every caller resolves
                // on the same later run.
                _supersedeTcs ??= new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var tcs = _supersedeTcs;

                EnsurePumpNoLock();
                return tcs.Task;
            }
        }

        /// <summary>
        /// Completes when the pump has no outstanding work.
        /// </summary>
        public Task DrainAsync() {
            lock (_gate) {
                if (!_pumpRunning && !_pending) {
                    return Task.CompletedTask;
                }

                // Every drain caller shares one completion source, which the pump resolves only
                // when it exits idle.
                _drainTcs ??= new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                return _drainTcs.Task;
            }
        }

        /// <summary>
        /// Callers must hold the gate; the running flag is set before the task starts, so a second
        /// trigger never launches a second pump.
        /// </summary>
        private void EnsurePumpNoLock() {
            if (_pumpRunning) {
                return;
            }

            _pumpRunning = true;
            _ = Task.Run(PumpAsync);
        }

        private async Task PumpAsync() {
            while (true) {
                CancellationTokenSource cts;
                TaskCompletionSource<bool>? supersedeToComplete;

                lock (_gate) {
                    // Exit is decided under the same lock that sets the pending flag, so a trigger
                    // arriving now either is seen here or starts a new pump.
                    if (!_pending || _disposed) {
                        _pumpRunning = false;

                        // If no run happened (flag was cleared by a prior pump or
                        // never became pending), still resolve any in-flight
                        // supersede so handlers don't wait forever.
                        var sTcs = _supersedeTcs;
                        _supersedeTcs = null;
                        sTcs?.TrySetResult(true);

                        var dTcs = _drainTcs;
                        _drainTcs = null;
                        dTcs?.TrySetResult(true);
                        break;
                    }

                    // Clearing the flag before running means triggers during the run set it again
                    // and cause exactly one more iteration.
                    _pending = false;
                    _runCts = new CancellationTokenSource();
                    cts = _runCts;
                    // Captured before the run, so only a supersede that existed when this run
                    // started is completed by it; a later one waits for the next run.
                    supersedeToComplete = _supersedeTcs;
                    _supersedeTcs = null;
                }

                try {
                    await _operation(cts.Token).ConfigureAwait(false);
                }
                catch {
                    // Swallow: the pump must never fault.
                }
                finally {
                    lock (_gate) {
                        cts.Dispose();
                        // The reference check keeps this from clearing a source that a later
                        // iteration has already replaced.
                        if (ReferenceEquals(_runCts, cts)) {
                            _runCts = null;
                        }

                        // The captured source was taken out of the shared field when this run
                        // started, so a newer supersede request waits for the next run.
                        if (supersedeToComplete != null) {
                            supersedeToComplete.TrySetResult(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves any pending supersede/drain with true and prevents future work.
        /// The pump finishes its current iteration but exits on the next loop check.
        /// Tasks returned from <see cref="SupersedeAsync"/> and <see cref="DrainAsync"/>
        /// are resolved here so awaiters do not hang.
        /// </summary>
        public void Dispose() {
            lock (_gate) {
                if (_disposed) {
                    return;
                }

                _disposed = true;
                _pending = false;
                // Cancels the in-flight run; its finally block still disposes the source and the
                // pump exits on the next check.
                _runCts?.Cancel();

                _supersedeTcs?.TrySetResult(true);
                _supersedeTcs = null;

                _drainTcs?.TrySetResult(true);
                _drainTcs = null;
            }
        }
    }
}
