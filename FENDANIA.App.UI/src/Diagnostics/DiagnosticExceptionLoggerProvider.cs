using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Logging;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Observes exception-bearing logs from every logger category. It shares category-level suppression state
/// with owned scopes, records one trail entry per real failure, and observationally hands eligible
/// failures to the reporter; it never suppresses unrelated logger providers and never reports from a background
/// report-delivery ambient operation.
/// </summary>
public sealed class DiagnosticExceptionLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    /// <summary>
    /// Category stamped on every trail entry this provider writes, whatever logger category
    /// produced the exception.
    /// </summary>
    internal const string TrailCategory = "QI.Diagnostics.ObservedException";
    private const int FallbackEventId = 9901;
    private readonly IDiagnosticConsentSource _consent;
    private readonly IFailureReporter _reporter;
    private readonly RecentStructuredEventTrail _trail;
    private readonly IWindowsConnectivitySource _connectivity;
    private IExternalScopeProvider _scopeProvider = new LoggerExternalScopeProvider();
    /// <summary>
    /// Starts at 1, so observation is on until SetActive(false); stored as an int so Volatile reads
    /// and writes work across threads.
    /// </summary>
    private int _active = 1;

    /// <summary>Creates a new <see cref="DiagnosticExceptionLoggerProvider"/> with its required dependencies.</summary>
    public DiagnosticExceptionLoggerProvider(IDiagnosticConsentSource consent, IFailureReporter reporter,
        RecentStructuredEventTrail trail, IWindowsConnectivitySource connectivity)
    {
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
        _trail = trail ?? throw new ArgumentNullException(nameof(trail));
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new ObserverLogger(this);

    /// <inheritdoc />
    public void SetScopeProvider(IExternalScopeProvider scopeProvider) =>
        _scopeProvider = scopeProvider ?? throw new ArgumentNullException(nameof(scopeProvider));

    /// <inheritdoc />
    public void Dispose()
    {
    }

    internal void SetActive(bool active) => Volatile.Write(ref _active, active ? 1 : 0);

    /// <summary>
    /// One shared observer serves every category, so it ignores the category name and reads all
    /// state from the owner on each call.
    /// </summary>
    private sealed class ObserverLogger(DiagnosticExceptionLoggerProvider owner) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => owner._scopeProvider.Push(state);

        /// <summary>
        /// Consent and the work-scope flag are read on every call rather than cached, so a
        /// withdrawal or an active delivery scope takes effect on the next log.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None &&
            Volatile.Read(in owner._active) != 0 &&
            owner._consent.HasFreshAffirmativeConsent &&
            !DiagnosticWorkScope.IsActive;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Logs without an exception are never observed, even at Error level.
            if (exception is null || !IsEnabled(logLevel))
            {
                return;
            }

            // The newest ambient scope wins. ForEachScope walks oldest-to-newest, so retaining every
            // diagnostic scope allocation-free leaves the final item as the active outcome. Callback
            // isolation intentionally prevents a logger scope from contributing an exception to Log.
            ScopeCapture captured = new();
            owner._scopeProvider.ForEachScope(
                static (scope, captured) =>
                {
                    if (scope is DiagnosticLogScope diagnosticScope)
                    {
                        captured.Value = diagnosticScope;
                    }
                },
                captured);

            // Only the newest concrete scope controls observation for the exception chain. A nested
            // handler may recover by re-raising with context while its enclosing endpoint returns a
            // status; the more specific recovered path must win and must not be double-reported.
            DiagnosticLogScope? scopedFailure = captured.Value;
            // A deferring or suppressing newest scope stops observation entirely; an outer Owned
            // scope cannot take over.
            if (scopedFailure?.DeferToOwner == true ||
                scopedFailure?.SuppressionReason is not null and not FailureSuppressionReason.None)
            {
                return;
            }

            // Without an owned scope the failure is built from the exception alone, with unknown
            // ownership and connectivity.
            FailureContext failure = scopedFailure?.Failure
                ?? new FailureContext(
                    FailureOccurrence.For(exception),
                    exception,
                    FailureOwnership.Unknown,
                    CancellationOrigin.Internal,
                    false)
                {
                    ConnectivityState = NetworkConnectivityState.Unknown
                };

            // Only an unknown connectivity state is re-sampled. An explicitly tagged transport failure
            // keeps the connectivity snapshot in which that owner actually observed the failure.
            if (failure.ConnectivityState is NetworkConnectivityState.Unknown &&
                FailureClassifier.IsTransportFailureWithoutHttpResponse(exception))
            {
                failure = failure with { ConnectivityState = owner._connectivity.GetState() };
            }

            // Rejections and already-recovered contexts are never reportable; their occurrence's
            // report decision is claimed here without a trail entry.
            if (!FailureClassifier.Classify(failure).IsDiagnosticEligible)
            {
                // Claiming marks the occurrence as decided, so a later TryQueue for the same
                // occurrence returns false.
                failure.Occurrence.TryClaimReportDecision();
                return;
            }

            // An event id is kept only if it has both a non-zero id and a name; otherwise 9901
            // "ObservedException" is used.
            EventId trailEventId = eventId.Id != 0 && !string.IsNullOrWhiteSpace(eventId.Name)
                ? eventId
                : new EventId(FallbackEventId, "ObservedException");
            // The trail entry carries only the exception type name and an empty property map,
            // never the message or state.
            owner._trail.Add(new StructuredEventTrailEntry(
                TimeProvider.System.GetUtcNow(),
                TrailCategory,
                logLevel,
                trailEventId,
                "Observed exception-bearing log",
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)),
                exception.GetType().FullName));

            // DiagnosticFailureReporter creates its own child scope too. Keeping this handoff inside the
            // parent scope makes it impossible for the builder/queue path to re-enter this provider even
            // if another ILogger implementation synchronously logs an exception-bearing message.
            using IDisposable? reporterWorkScope = DiagnosticWorkScope.Enter();
            owner._reporter.TryQueue(failure);
        }
    }

    private sealed class ScopeCapture
    {
        public DiagnosticLogScope? Value { get; set; }
    }
}
