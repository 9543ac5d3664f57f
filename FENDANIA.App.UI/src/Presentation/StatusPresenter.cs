/*
 * Holds the current status text as observable properties and applies published presentation events
 * to them. Each event can set, clear or preserve the primary and detailed fields independently. A
 * Set with a timed lifetime schedules an expiry that later blanks that field. Per-field revision
 * counters, bumped under one lock on every change, let a late expiry see it is stale and do
 * nothing. The default scheduler posts expiry callbacks from a one-shot timer back to the
 * SynchronizationContext captured at construction, and Dispose cancels pending expiries but leaves
 * the text in place.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Presentation;

public sealed class StatusPresenter : ObservableObject, IStatusPresenter, IDisposable
{
    /// <summary>
    /// Guards texts, revisions and expiration handles; Publish and both expiry callbacks take it.
    /// </summary>
    private readonly object _sync = new();
    private readonly IStatusPresentationScheduler _scheduler;

    private string _primaryText = string.Empty;
    private string _detailedText = string.Empty;
    private StatusPresentationTone _tone;
    private string _source = string.Empty;

    private OccurrenceId _occurrenceId;

    private IDisposable? _primaryExpiration;
    private IDisposable? _detailedExpiration;
    /// <summary>
    /// Incremented on every applied change or expiry of the primary field; each scheduled expiry
    /// captures the value that was current when it was created.
    /// </summary>
    private long _primaryRevision;
    private long _detailedRevision;

    public StatusPresenter(IStatusPresentationScheduler? scheduler = null)
    {
        // The default scheduler captures SynchronizationContext.Current here, so a presenter built
        // on the UI thread runs its expiries there.
        _scheduler = scheduler ?? new SynchronizationContextStatusPresentationScheduler();
    }

    public string PrimaryText
    {
        get => _primaryText;
        // SetProperty raises PropertyChanged only when the value actually differs.
        private set => SetProperty(ref _primaryText, value);
    }

    public string DetailedText
    {
        get => _detailedText;
        private set => SetProperty(ref _detailedText, value);
    }

    public StatusPresentationTone Tone
    {
        get => _tone;
        private set => SetProperty(ref _tone, value);
    }

    public string Source
    {
        get => _source;
        private set => SetProperty(ref _source, value);
    }

    public OccurrenceId OccurrenceId
    {
        get => _occurrenceId;
        private set => SetProperty(ref _occurrenceId, value);
    }

    public void Publish(StatusPresentationEvent presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);

        // The setters raise change notifications synchronously, so property-changed handlers run
        // while this lock is held.
        lock (_sync)
        {
            ApplyPrimary(
                presentation.Primary,
                presentation.PrimaryLifetime);

            ApplyDetailed(
                presentation.Detailed,
                presentation.DetailedLifetime);

            // Tone, Source and OccurrenceId are replaced on every event, even when both text
            // fields are preserved.
            Tone = presentation.Tone;
            Source = presentation.Source;
            OccurrenceId = presentation.OccurrenceId;
        }
    }

    /// <summary>
    /// Only cancels pending expiries; the displayed texts and revisions stay as they are.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _primaryExpiration?.Dispose();
            _primaryExpiration = null;

            _detailedExpiration?.Dispose();
            _detailedExpiration = null;
        }
    }

    private void ApplyPrimary(
        StatusFieldChange change,
        StatusPresentationLifetime lifetime)
    {
        // Preserve leaves the text, its pending expiry and its revision untouched, so an earlier
        // timed message keeps counting down.
        if (change.Operation == StatusFieldOperation.Preserve)
        {
            return;
        }

        // The earlier expiry is cancelled first, and the revision bump below makes it stale even
        // if its callback is already on its way.
        _primaryExpiration?.Dispose();
        _primaryExpiration = null;

        // Example: a timer captures revision 3; if another change raises the counter to 4 before
        // it fires, ExpirePrimary(3) sees 4 and returns.
        long revision = ++_primaryRevision;
        PrimaryText = GetChangedValue(change);

        // A Clear, or a lifetime that is not Timed, schedules nothing, so the text stays until the
        // next change.
        if (change.Operation == StatusFieldOperation.Set &&
            lifetime.Kind == StatusPresentationLifetimeKind.Timed)
        {
            _primaryExpiration = _scheduler.Schedule(
                lifetime.Duration,
                () => ExpirePrimary(revision));
        }
    }

    /// <summary>
    /// Mirrors ApplyPrimary with its own revision and expiration handle, so the two fields expire
    /// independently of each other.
    /// </summary>
    private void ApplyDetailed(
        StatusFieldChange change,
        StatusPresentationLifetime lifetime)
    {
        if (change.Operation == StatusFieldOperation.Preserve)
        {
            return;
        }

        _detailedExpiration?.Dispose();
        _detailedExpiration = null;

        long revision = ++_detailedRevision;
        DetailedText = GetChangedValue(change);

        if (change.Operation == StatusFieldOperation.Set &&
            lifetime.Kind == StatusPresentationLifetimeKind.Timed)
        {
            _detailedExpiration = _scheduler.Schedule(
                lifetime.Duration,
                () => ExpireDetailed(revision));
        }
    }

    private void ExpirePrimary(long revision)
    {
        lock (_sync)
        {
            // A mismatch means the field changed after this expiry was scheduled, so the newer
            // text must stay.
            if (_primaryRevision != revision)
            {
                return;
            }

            _primaryExpiration?.Dispose();
            _primaryExpiration = null;

            PrimaryText = string.Empty;
            // Blanking counts as a change of its own, so the revision moves on as it does in
            // ApplyPrimary.
            _primaryRevision++;
        }
    }

    private void ExpireDetailed(long revision)
    {
        lock (_sync)
        {
            if (_detailedRevision != revision)
            {
                return;
            }

            _detailedExpiration?.Dispose();
            _detailedExpiration = null;

            DetailedText = string.Empty;
            _detailedRevision++;
        }
    }

    /// <summary>
    /// Callers return early on Preserve, so only Set and Clear reach here; any other value throws.
    /// </summary>
    private static string GetChangedValue(StatusFieldChange change)
    {
        return change.Operation switch
        {
            StatusFieldOperation.Set => change.Value,
            StatusFieldOperation.Clear => string.Empty,
            _ => throw new ArgumentOutOfRangeException(nameof(change))
        };
    }

    private sealed class SynchronizationContextStatusPresentationScheduler
        : IStatusPresentationScheduler
    {
        /// <summary>
        /// Captured when the scheduler is created; when it is null, callbacks run directly on the
        /// timer's thread.
        /// </summary>
        private readonly SynchronizationContext? _synchronizationContext =
            SynchronizationContext.Current;

        public IDisposable Schedule(TimeSpan delay, Action action)
        {
            return new ScheduledCallback(
                _synchronizationContext,
                delay,
                action);
        }

        /// <summary>
        /// Whichever of Run or Dispose swaps _action to null first wins, so the action is started
        /// at most once and never after Dispose has taken it.
        /// </summary>
        private sealed class ScheduledCallback : IDisposable
        {
            private readonly SynchronizationContext? _synchronizationContext;

            private Action? _action;
            private Timer? _timer;

            public ScheduledCallback(
                SynchronizationContext? synchronizationContext,
                TimeSpan delay,
                Action action)
            {
                _synchronizationContext = synchronizationContext;
                _action = action;

                // An infinite period makes the timer fire once; the lambda captures nothing and
                // reaches this instance through the state argument.
                _timer = new Timer(
                    state => ((ScheduledCallback)state!).Run(),
                    this,
                    delay,
                    Timeout.InfiniteTimeSpan);
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _action, null);

                Timer? timer = Interlocked.Exchange(ref _timer, null);
                timer?.Dispose();
            }

            private void Run()
            {
                // Taking the action atomically means a concurrent Dispose either stops the run or
                // arrives too late to stop it.
                Action? action = Interlocked.Exchange(ref _action, null);

                Timer? timer = Interlocked.Exchange(ref _timer, null);
                timer?.Dispose();

                if (action is null)
                {
                    return;
                }

                if (_synchronizationContext is null)
                {
                    action();
                    return;
                }

                // Posting is asynchronous, so the action can still run after Dispose; the
                // presenter's revision check turns such a late call into a no-op.
                _synchronizationContext.Post(
                    callback => ((Action)callback!)(),
                    action);
            }
        }
    }
}
