/*
 * Coordinates how concurrent foreground operations appear on one shared status line, in the tray,
 * in logs and in failure notifications. Each operation id gets a PresentationState with one-shot
 * flags for start, user cancellation and terminal result, plus the last presentation it wants
 * shown. Operations are stacked in start order, and only the newest still present writes to the
 * status presenter. The others only record their presentation, which is replayed when they become
 * newest again. The expected call order per operation is Started, then any PhaseChanged or
 * CancellationRequested calls, then TerminalAsync, then Ended, which drops the operation's state.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Notifications;
using FENDANIA.App.UI.Presentation;

namespace FENDANIA.App.UI.Operations
{
    public sealed class OperationPresentationCoordinator : IOperationPresentationCoordinator
    {
        /// <summary>
        /// Combined with the operation id in "N" format (32 hex digits, no hyphens) to form the
        /// notification event key, so each operation has exactly one failure notification key.
        /// </summary>
        private const string FailureNotificationKeyPrefix = "foreground-operation-failure:";

        private readonly IStatusPresenter _statusPresenter;
        private readonly ITrayActivityPresenter _trayActivityPresenter;
        private readonly ILogger _logger;
        private readonly IForegroundFailureReporter _failureReporter;
        private readonly INotificationBroker _notificationBroker;
        private readonly INotificationPreferenceSource _notificationPreferences;
        private readonly INotificationSoundPlayer _soundPlayer;
        private readonly IMainWindowPresentationState _windowState;
        private readonly string _productName;
        /// <summary>
        /// Evaluated each time a user cancellation is first presented rather than once at
        /// construction; a null or blank result makes CancellationRequested throw.
        /// </summary>
        private readonly Func<string> _cancellingStatusResolver;
        private readonly TimeSpan _failureNotificationExpiration;
        /// <summary>
        /// Entries are created lazily by GetState from any public method and removed only in Ended,
        /// so a call for an id after Ended starts from fresh, unclaimed flags.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PresentationState> _states = new();
        /// <summary>
        /// Guards _displayOrder, _baselinePresentation, writes of CurrentPresentation and calls to
        /// the status presenter, so what is published always matches the current top of the display
        /// order.
        /// </summary>
        private readonly object _presentationSync = new();
        /// <summary>
        /// Operation ids in start order; the last entry owns the status line. An id is appended
        /// once in Started and removed in Ended.
        /// </summary>
        private readonly List<Guid> _displayOrder = new();
        /// <summary>
        /// Status presenter contents captured when the first operation starts on an empty display
        /// order; used to restore the line when an internally cancelled operation was the only one
        /// shown, and reset to null once the order empties.
        /// </summary>
        private StatusPresentationEvent? _baselinePresentation;

        /// <summary>
        /// Wraps the fixed text in a resolver. The chained constructor's checks run first, so a
        /// null service is reported before a blank cancellingStatus.
        /// </summary>
        public OperationPresentationCoordinator(
            IStatusPresenter statusPresenter,
            ITrayActivityPresenter trayActivityPresenter,
            ILogger logger,
            IForegroundFailureReporter failureReporter,
            INotificationBroker notificationBroker,
            INotificationPreferenceSource notificationPreferences,
            INotificationSoundPlayer soundPlayer,
            IMainWindowPresentationState windowState,
            string productName,
            string cancellingStatus,
            TimeSpan failureNotificationExpiration)
            : this(
                statusPresenter,
                trayActivityPresenter,
                logger,
                failureReporter,
                notificationBroker,
                notificationPreferences,
                soundPlayer,
                windowState,
                productName,
                () => cancellingStatus,
                failureNotificationExpiration)
        {
            // Runs after the chained constructor has finished; the lambda it passed captured the
            // same string, so a blank value never reaches a resolver call.
            ArgumentException.ThrowIfNullOrWhiteSpace(cancellingStatus);
        }

        public OperationPresentationCoordinator(
            IStatusPresenter statusPresenter,
            ITrayActivityPresenter trayActivityPresenter,
            ILogger logger,
            IForegroundFailureReporter failureReporter,
            INotificationBroker notificationBroker,
            INotificationPreferenceSource notificationPreferences,
            INotificationSoundPlayer soundPlayer,
            IMainWindowPresentationState windowState,
            string productName,
            Func<string> cancellingStatusResolver,
            TimeSpan failureNotificationExpiration)
        {
            _statusPresenter = statusPresenter
                ?? throw new ArgumentNullException(nameof(statusPresenter));
            _trayActivityPresenter = trayActivityPresenter
                ?? throw new ArgumentNullException(nameof(trayActivityPresenter));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _failureReporter = failureReporter
                ?? throw new ArgumentNullException(nameof(failureReporter));
            _notificationBroker = notificationBroker
                ?? throw new ArgumentNullException(nameof(notificationBroker));
            _notificationPreferences = notificationPreferences
                ?? throw new ArgumentNullException(nameof(notificationPreferences));
            _soundPlayer = soundPlayer
                ?? throw new ArgumentNullException(nameof(soundPlayer));
            _windowState = windowState
                ?? throw new ArgumentNullException(nameof(windowState));
            // Checked before the resolver null check, so a blank product name is reported first
            // when both are invalid.
            ArgumentException.ThrowIfNullOrWhiteSpace(productName);
            _cancellingStatusResolver = cancellingStatusResolver
                ?? throw new ArgumentNullException(nameof(cancellingStatusResolver));
            // The expiration must be strictly positive; TimeSpan.Zero or any negative span throws.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
                failureNotificationExpiration,
                TimeSpan.Zero,
                nameof(failureNotificationExpiration));

            _productName = productName;
            _failureNotificationExpiration = failureNotificationExpiration;
        }

        /// <summary>
        /// Builds a coordinator whose tray, failure reporter, broker and sound player do nothing.
        /// Because the window always reports visible and sounds are disabled,
        /// PresentFailureAttention neither plays a sound nor builds a notification, so the one-hour
        /// expiration is never used.
        /// </summary>
        internal static OperationPresentationCoordinator CreateHeadless(
            IStatusPresenter statusPresenter,
            ILogger logger,
            string productName,
            string cancellingStatus)
        {
            return new OperationPresentationCoordinator(
                statusPresenter,
                NullTrayActivityPresenter.Instance,
                logger,
                NullForegroundFailureReporter.Instance,
                NullNotificationBroker.Instance,
                DisabledNotificationPreferenceSource.Instance,
                NullNotificationSoundPlayer.Instance,
                VisibleMainWindowPresentationState.Instance,
                productName,
                cancellingStatus,
                TimeSpan.FromHours(1));
        }

        public void Started(ForegroundOperationSession session)
        {
            ArgumentNullException.ThrowIfNull(session);

            // Only the first Started for an id proceeds; repeated calls are ignored without
            // logging.
            PresentationState state = GetState(session.OperationId);
            if (!state.TryClaimStarted())
            {
                return;
            }

            // One occurrence id is shared by the published event and the debug log entry below, so
            // the two can be correlated.
            FailureOccurrence occurrence = FailureOccurrence.Start();
            // Sets the primary text to the definition's active status and clears any detail left
            // by a previous operation.
            StatusPresentationEvent presentation = new(
                occurrence.Id,
                session.Definition.Owner,
                StatusFieldChange.Set(session.Definition.ActiveStatus),
                StatusFieldChange.Clear,
                StatusPresentationTone.Information);

            lock (_presentationSync)
            {
                // The baseline is captured only when nothing is displayed, so a nested start keeps
                // the status that existed before the first operation rather than another
                // operation's text.
                if (_displayOrder.Count == 0)
                {
                    _baselinePresentation = CaptureCurrentPresentation();
                }

                // The new operation becomes the top at once; earlier operations keep running, but
                // their updates are only stored until this one ends.
                _displayOrder.Add(session.OperationId);
                state.CurrentPresentation = presentation;
                _statusPresenter.Publish(presentation);
                _trayActivityPresenter.Begin(session.OperationId, session.Definition.Intent);
            }

            // Logged outside the lock so logging cannot delay other threads that publish status.
            OccurrenceLogger.TryLogOccurrence(
                _logger,
                occurrence,
                LogLevel.Debug,
                QuickInstallerEventIds.StatusOccurrence,
                null,
                "Foreground operation started. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; TotalItems={TotalItems}.",
                session.OperationId,
                session.Definition.Owner,
                session.Definition.Intent,
                session.Definition.TotalItems);
        }

        public void CancellationRequested(
            ForegroundOperationSession session,
            ForegroundOperationCancellationKind cancellationKind)
        {
            ArgumentNullException.ThrowIfNull(session);
            // Only user cancellation is presented here; other kinds show nothing until the
            // terminal result arrives.
            if (cancellationKind != ForegroundOperationCancellationKind.User)
            {
                return;
            }

            PresentationState state = GetState(session.OperationId);
            // Only the first user request per operation proceeds; a repeated request is neither
            // logged nor shown again.
            if (!state.TryClaimUserCancellationRequest())
            {
                return;
            }

            FailureOccurrence occurrence = FailureOccurrence.Start();
            // Logged before the terminal check, so a request that arrives after the result is
            // recorded in the log but not shown.
            OccurrenceLogger.TryLogOccurrence(
                _logger,
                occurrence,
                LogLevel.Debug,
                QuickInstallerEventIds.UserCancellation,
                null,
                "Foreground operation cancellation was requested by the user. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}.",
                session.OperationId,
                session.Definition.Owner,
                session.Definition.Intent);

            if (state.IsTerminal)
            {
                return;
            }

            string cancellingStatus = _cancellingStatusResolver();
            ArgumentException.ThrowIfNullOrWhiteSpace(cancellingStatus);

            // The transient event keeps whatever primary text is on screen and sets only the
            // cancelling detail.
            StatusPresentationEvent transientPresentation = new(
                occurrence.Id,
                session.Definition.Owner,
                StatusFieldChange.Preserve,
                StatusFieldChange.Set(cancellingStatus),
                StatusPresentationTone.Information);
            // The stored copy also sets the primary text explicitly, because it may later be
            // replayed by Ended after another operation changed the line, where Preserve would
            // keep that other operation's text.
            StatusPresentationEvent restorationPresentation = transientPresentation with
            {
                Primary = StatusFieldChange.Set(session.Definition.ActiveStatus)
            };
            PublishForDisplayOwner(
                session.OperationId,
                state,
                transientPresentation,
                restorationPresentation);
        }

        public void PhaseChanged(
            ForegroundOperationSession session,
            ForegroundOperationPhase phase)
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(phase);

            PresentationState state = GetState(session.OperationId);
            // Phase updates stop after the terminal result and after a user cancellation request,
            // so they cannot overwrite the cancelling detail or the final status.
            if (state.IsTerminal || state.IsUserCancellationRequested)
            {
                return;
            }

            FailureOccurrence occurrence = FailureOccurrence.Start();
            // If the phase detail equals the active status (ordinal comparison), the detail is
            // preserved instead of repeating the primary text; for example, active "Installing"
            // and phase "Installing" leave the detail as it was. The tone follows the phase's log
            // level via GetTone.
            StatusPresentationEvent transientPresentation = new(
                occurrence.Id,
                session.Definition.Owner,
                StatusFieldChange.Preserve,
                string.Equals(
                    phase.DetailedStatus,
                    session.Definition.ActiveStatus,
                    StringComparison.Ordinal)
                    ? StatusFieldChange.Preserve
                    : StatusFieldChange.Set(phase.DetailedStatus),
                GetTone(phase.LogLevel));
            // Stored for replay with the primary text set explicitly, as in CancellationRequested.
            StatusPresentationEvent restorationPresentation = transientPresentation with
            {
                Primary = StatusFieldChange.Set(session.Definition.ActiveStatus)
            };
            PublishForDisplayOwner(
                session.OperationId,
                state,
                transientPresentation,
                restorationPresentation);

            // Logged with the phase's own level and its LogMessage, not the DetailedStatus shown
            // on screen.
            OccurrenceLogger.TryLogOccurrence(
                _logger,
                occurrence,
                phase.LogLevel,
                QuickInstallerEventIds.StatusOccurrence,
                null,
                "Foreground operation phase changed. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; PhaseDetail={OperationPhaseDetail}.",
                session.OperationId,
                session.Definition.Owner,
                session.Definition.Intent,
                phase.LogMessage);
        }

        public async ValueTask TerminalAsync(
            ForegroundOperationSession session,
            ForegroundOperationResult result,
            Exception? exception)
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(result);
            // Rejects a result built for another operation before any state is claimed.
            if (result.OperationId != session.OperationId)
            {
                throw new ArgumentException(
                    "The terminal result does not belong to this foreground operation.",
                    nameof(result));
            }

            PresentationState state = GetState(session.OperationId);
            // Only the first terminal call per operation proceeds; later ones return without
            // presenting anything.
            if (!state.TryClaimTerminal())
            {
                return;
            }

            // Ended calls End again for the same id, so the tray presenter sees End twice for an
            // operation that reaches a terminal result.
            _trayActivityPresenter.End(session.OperationId);
            // Clears the cancelling detail first. Its detail change is Clear, not Set, so the
            // terminal guard in PublishForDisplayOwner lets it through even though the terminal
            // flag is already claimed.
            if (state.IsUserCancellationRequested)
            {
                ClearTransientCancellationDetail(session, state);
            }

            switch (result.Outcome)
            {
                case ForegroundOperationOutcome.Completed:
                    PublishCompleted(session, result);
                    break;
                case ForegroundOperationOutcome.Cancelled:
                    PublishCancelled(session, result, exception);
                    break;
                // Mixed and Failed share one path; GetFailureTone and LogAggregateFailure tell
                // them apart.
                case ForegroundOperationOutcome.Mixed:
                case ForegroundOperationOutcome.Failed:
                    await PublishFailureAsync(session, result, exception);
                    break;
                default:
                    // An undefined outcome throws after the terminal flag is claimed and the tray
                    // has ended, so a retry with the same id is ignored.
                    throw new ArgumentOutOfRangeException(nameof(result));
            }
        }

        public void Ended(ForegroundOperationSession session)
        {
            ArgumentNullException.ThrowIfNull(session);

            // Called here as well as in TerminalAsync, so the tray ends even when an operation
            // ends without a terminal result.
            _trayActivityPresenter.End(session.OperationId);

            int removedIndex;
            bool removedLast;
            Guid latestOperationId;
            PresentationState? latestState;
            StatusPresentationEvent? latestPresentation;

            lock (_presentationSync)
            {
                removedIndex = _displayOrder.IndexOf(session.OperationId);
                // Computed before removal: whether the ending operation was the one showing on the
                // status line.
                removedLast = removedIndex >= 0 && removedIndex == _displayOrder.Count - 1;
                if (removedIndex >= 0)
                {
                    _displayOrder.RemoveAt(removedIndex);
                }

                // The state is removed under the lock so no other thread can republish it between
                // removal from the order and removal from the map.
                _states.TryRemove(session.OperationId, out _);

                // With no operations left, nothing is republished: the line keeps the last
                // published text, typically the terminal status, and the baseline is dropped.
                if (_displayOrder.Count == 0)
                {
                    _baselinePresentation = null;
                    return;
                }

                // Removing an operation that was not on top leaves the visible line unchanged.
                if (!removedLast)
                {
                    return;
                }

                // The new top's stored presentation is replayed. For example, with order [A, B],
                // when B ends A's stored event is published; when A ends instead, the order
                // becomes [B] and nothing is published. If A has no stored presentation, nothing
                // is published.
                latestOperationId = _displayOrder[^1];
                if (_states.TryGetValue(latestOperationId, out latestState)
                    && latestState.CurrentPresentation is not null)
                {
                    latestPresentation = latestState.CurrentPresentation;
                    _statusPresenter.Publish(latestPresentation);
                }
            }
        }

        private void PublishCompleted(
            ForegroundOperationSession session,
            ForegroundOperationResult result)
        {
            FailureOccurrence occurrence = FailureOccurrence.Start();
            // Logs total and completed counts at Information level with the same occurrence id
            // used for the terminal status event.
            OccurrenceLogger.TryLogOccurrence(
                _logger,
                occurrence,
                LogLevel.Information,
                QuickInstallerEventIds.StatusOccurrence,
                null,
                "Foreground operation completed. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; TotalItems={TotalItems}; CompletedItems={CompletedItems}.",
                session.OperationId,
                session.Definition.Owner,
                session.Definition.Intent,
                result.Counts.Total,
                result.Counts.Completed);

            PublishTerminalStatus(
                session,
                result,
                occurrence,
                StatusPresentationTone.Information);
        }

        private void PublishCancelled(
            ForegroundOperationSession session,
            ForegroundOperationResult result,
            Exception? exception)
        {
            FailureOccurrence occurrence = FailureOccurrence.Start();
            // The kind comes from the result, not from whether CancellationRequested was called
            // earlier.
            if (result.CancellationKind == ForegroundOperationCancellationKind.User)
            {
                OccurrenceLogger.TryLogOccurrence(
                    _logger,
                    occurrence,
                    LogLevel.Information,
                    QuickInstallerEventIds.UserCancellation,
                    null,
                    "Foreground operation was cancelled by the user. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; TotalItems={TotalItems}; CompletedItems={CompletedItems}; FailedItems={FailedItems}; CancelledItems={CancelledItems}; UnprocessedItems={UnprocessedItems}.",
                    session.OperationId,
                    session.Definition.Owner,
                    session.Definition.Intent,
                    result.Counts.Total,
                    result.Counts.Completed,
                    result.Counts.Failed,
                    result.Counts.Cancelled,
                    result.Counts.Unprocessed);

                // User cancellation shows the definition's terminal status text with Warning tone.
                PublishTerminalStatus(
                    session,
                    result,
                    occurrence,
                    StatusPresentationTone.Warning);
                return;
            }

            // Internal cancellation is logged at Debug with its exception and shows no terminal
            // status of its own.
            OccurrenceLogger.TryLogOccurrence(
                _logger,
                occurrence,
                LogLevel.Debug,
                QuickInstallerEventIds.InternalCancellation,
                exception,
                "Foreground operation ended because of internal cancellation. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}.",
                session.OperationId,
                session.Definition.Owner,
                session.Definition.Intent);
            // Gives the line back to the previous operation or the baseline instead of showing a
            // cancellation result.
            RestoreAfterInternalCancellation(session.OperationId);
        }

        private async ValueTask PublishFailureAsync(
            ForegroundOperationSession session,
            ForegroundOperationResult result,
            Exception? terminalException)
        {
            List<PresentedFailure> failures = new();
            // Only items that failed with an exception are classified and reported; failed items
            // without one still appear in the counts of the aggregate log.
            foreach (ForegroundOperationItemResult item in result.Items)
            {
                if (item.Outcome != ForegroundOperationItemOutcome.Failed
                    || item.Exception is null)
                {
                    continue;
                }

                // Items are recorded one after another, so reporter calls run in item order. The
                // item's own occurrence is used when present, otherwise one derived from its
                // exception.
                PresentedFailure failure = await RecordFailureAsync(
                    session,
                    item.Exception,
                    item.FailureOccurrence ?? FailureOccurrence.For(item.Exception),
                    item.FailureExpectation,
                    item.ItemId,
                    item.Package);
                failures.Add(failure);
            }

            // The terminal exception is recorded only when it is not this operation's own user or
            // internal cancellation, and when it is not the same instance as an item's exception.
            // Otherwise one failure would be reported twice.
            if (terminalException is not null
                && !IsOwningCancellation(session, terminalException))
            {
                // Matched by reference, so an equal but distinct exception instance would still be
                // recorded as a separate failure.
                ForegroundOperationItemResult? matchingItem = result.Items
                    .FirstOrDefault(item => ReferenceEquals(item.Exception, terminalException));
                if (matchingItem is null)
                {
                    PresentedFailure failure = await RecordFailureAsync(
                        session,
                        terminalException,
                        FailureOccurrence.For(terminalException),
                        session.Definition.TerminalFailureExpectation,
                        null,
                        session.Definition.Package);
                    failures.Add(failure);
                }
            }

            // The aggregate reuses an occurrence derived from the terminal exception only for a
            // plain failure: no items, not Mixed, and an exception present. That is the same
            // FailureOccurrence.For call used when that exception was recorded above. Every other
            // case starts a new occurrence.
            FailureOccurrence aggregateOccurrence = result.Items.Count > 0
                || result.Outcome == ForegroundOperationOutcome.Mixed
                || terminalException is null
                ? FailureOccurrence.Start()
                : FailureOccurrence.For(terminalException);
            StatusPresentationTone tone = GetFailureTone(result.Outcome, failures);

            // Batch outcomes get one summary warning listing their failure ids. A lone terminal
            // exception needs no summary, since it was logged while being recorded or was the
            // operation's own cancellation.
            if (result.Outcome == ForegroundOperationOutcome.Mixed
                || result.Items.Count > 0)
            {
                LogAggregateFailure(session, result, aggregateOccurrence, failures);
            }
            else if (terminalException is null)
            {
                // Covers a failure with neither items nor an exception, which would otherwise
                // leave no log entry at all.
                OccurrenceLogger.TryLogOccurrence(
                    _logger,
                    aggregateOccurrence,
                    LogLevel.Error,
                    QuickInstallerEventIds.StatusOccurrence,
                    null,
                    "Foreground operation failed without an exception or item result. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}.",
                    session.OperationId,
                    session.Definition.Owner,
                    session.Definition.Intent);
            }

            PublishTerminalStatus(session, result, aggregateOccurrence, tone);
            // Attention is presented after the status line, using the same tone to pick the
            // severity.
            PresentFailureAttention(session, result, tone);
        }

        /// <summary>
        /// The expected origin depends on how the session is being cancelled: User for user
        /// cancellation, Internal otherwise. Either cancellation class counts as the operation's
        /// own.
        /// </summary>
        private static bool IsOwningCancellation(
            ForegroundOperationSession session,
            Exception exception)
        {
            CancellationOrigin expectedOrigin = session.CancellationKind == ForegroundOperationCancellationKind.User
                ? CancellationOrigin.User
                : CancellationOrigin.Internal;
            // Passes Unknown ownership and the Infer expectation, so the classifier receives only
            // the exception, the expected origin and the session token.
            FailureClassification classification = FailureClassifier.Classify(new FailureContext(
                FailureOccurrence.For(exception),
                exception,
                FailureOwnership.Unknown,
                expectedOrigin,
                IsForeground: true,
                FailureExpectation.Infer,
                session.Token)).Classification;
            return classification is FailureClassification.UserRequestedCancellation
                or FailureClassification.InternalCancellation;
        }

        private void ClearTransientCancellationDetail(
            ForegroundOperationSession session,
            PresentationState state)
        {
            // Detail Clear with primary Preserve removes the cancelling text while leaving the
            // active status in place.
            StatusPresentationEvent transientPresentation = new(
                FailureOccurrence.Start().Id,
                session.Definition.Owner,
                StatusFieldChange.Preserve,
                StatusFieldChange.Clear,
                StatusPresentationTone.Information);
            // The stored copy sets the primary text explicitly so that a later replay does not
            // depend on what is on screen.
            StatusPresentationEvent restorationPresentation = transientPresentation with
            {
                Primary = StatusFieldChange.Set(session.Definition.ActiveStatus)
            };
            PublishForDisplayOwner(
                session.OperationId,
                state,
                transientPresentation,
                restorationPresentation);
        }

        private async ValueTask<PresentedFailure> RecordFailureAsync(
            ForegroundOperationSession session,
            Exception exception,
            FailureOccurrence occurrence,
            FailureExpectation expectation,
            string? itemId,
            FailurePackageContext? package)
        {
            // The origin follows the session's current cancellation kind; any kind other than User
            // is treated as Internal.
            CancellationOrigin expectedOrigin = session.CancellationKind == ForegroundOperationCancellationKind.User
                ? CancellationOrigin.User
                : CancellationOrigin.Internal;
            // Maps the expectation to an ownership; any expectation not listed, including Infer,
            // becomes Unknown.
            FailureOwnership ownership = expectation switch
            {
                FailureExpectation.ExpectedExternalOutcome =>
                    FailureOwnership.DocumentedInstallerOutcome,
                FailureExpectation.UnexpectedProductFailure
                    or FailureExpectation.UnrecoverableUnsafeState =>
                    FailureOwnership.QuickInstallerProduct,
                _ => FailureOwnership.Unknown
            };

            // Every recorded failure is described at stage "Terminal" with state "Failed", plus
            // whether the session token had been cancelled when it was recorded.
            FailureContext context = new(
                occurrence,
                exception,
                ownership,
                expectedOrigin,
                IsForeground: true,
                expectation,
                session.Token)
            {
                Operation = new FailureOperationContext(
                    session.Definition.Owner,
                    session.Definition.Intent.ToString(),
                    "Terminal",
                    "Failed",
                    session.Token.IsCancellationRequested,
                    expectation switch
                    {
                        FailureExpectation.UnexpectedProductFailure =>
                            FailureOperationOutcomeCode.UnexpectedProductFailure,
                        FailureExpectation.UnrecoverableUnsafeState =>
                            FailureOperationOutcomeCode.UnrecoverableUnsafeState,
                        FailureExpectation.ExpectedExternalOutcome =>
                            FailureOperationOutcomeCode.ExpectedExternalOutcome,
                        _ => FailureOperationOutcomeCode.Unspecified
                    }),
                Package = package ?? (itemId is null
                    ? null
                    : new FailurePackageContext(
                        itemId,
                        itemId,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        Array.Empty<string>()))
            };
            // The classification decides the log level, the event id, and whether the failure is
            // sent to the reporter.
            FailureDecision decision = FailureClassifier.Classify(context);
            EventId eventId = QuickInstallerEventIds.ForFailureClassification(
                decision.Classification);
            // The scope wraps only the log call, so the owned context is attached to this entry
            // and not to the reporter call below.
            using (IDisposable? scopeToken = _logger.BeginScope(
                DiagnosticLogScope.Owned(context)))
            {
                if (itemId is null)
                {
                    OccurrenceLogger.TryLogOccurrence(
                        _logger,
                        occurrence,
                        decision.LocalLogLevel,
                        eventId,
                        exception,
                        "Foreground operation failed. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; FailureClassification={FailureClassification}.",
                        session.OperationId,
                        session.Definition.Owner,
                        session.Definition.Intent,
                        decision.Classification);
                }
                else
                {
                    OccurrenceLogger.TryLogOccurrence(
                        _logger,
                        occurrence,
                        decision.LocalLogLevel,
                        eventId,
                        exception,
                        "Foreground operation item failed. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; ItemId={ItemId}; FailureClassification={FailureClassification}.",
                        session.OperationId,
                        session.Definition.Owner,
                        session.Definition.Intent,
                        itemId,
                        decision.Classification);
                }
            }

            if (decision.IsDiagnosticEligible)
            {
                // Awaited without a catch, so an exception from the reporter propagates out of
                // TerminalAsync after the status line was left unfinished.
                await _failureReporter.ReportAsync(context);
            }

            return new PresentedFailure(occurrence, decision);
        }

        private void LogAggregateFailure(
            ForegroundOperationSession session,
            ForegroundOperationResult result,
            FailureOccurrence aggregateOccurrence,
            IReadOnlyCollection<PresentedFailure> failures)
        {
            // Occurrence ids are deduplicated as strings; two items sharing one occurrence appear
            // once, for example "a,b" rather than "a,a,b".
            string failureOccurrenceIds = string.Join(
                ",",
                failures
                    .Select(failure => failure.Occurrence.Id.ToString())
                    .Distinct(StringComparer.Ordinal));
            string aggregateOutcome = result.Outcome == ForegroundOperationOutcome.Mixed
                ? "mixed results"
                : "failed";
            OccurrenceLogger.TryLogOccurrence(
                _logger,
                aggregateOccurrence,
                LogLevel.Warning,
                QuickInstallerEventIds.StatusOccurrence,
                null,
                "Foreground operation batch ended with {AggregateOutcome}. OperationId={OperationId}; Owner={OperationOwner}; Intent={OperationIntent}; TotalItems={TotalItems}; CompletedItems={CompletedItems}; FailedItems={FailedItems}; CancelledItems={CancelledItems}; UnprocessedItems={UnprocessedItems}; FailureOccurrenceIds={FailureOccurrenceIds}.",
                aggregateOutcome,
                session.OperationId,
                session.Definition.Owner,
                session.Definition.Intent,
                result.Counts.Total,
                result.Counts.Completed,
                result.Counts.Failed,
                result.Counts.Cancelled,
                result.Counts.Unprocessed,
                failureOccurrenceIds);
        }

        private void PresentFailureAttention(
            ForegroundOperationSession session,
            ForegroundOperationResult result,
            StatusPresentationTone tone)
        {
            // Attention is opt-in per operation definition; without it, failures only change the
            // status line.
            if (!session.Definition.PresentsFailureAttention)
            {
                return;
            }

            // Error and Critical tones map to Error severity; Warning or any other tone maps to
            // Warning.
            NotificationSeverity severity = tone is StatusPresentationTone.Error
                or StatusPresentationTone.Critical
                ? NotificationSeverity.Error
                : NotificationSeverity.Warning;
            // When the main window is visible, the user is alerted only by a sound, and only when
            // sounds are enabled; no notification is queued.
            if (_windowState.IsVisibleToUser)
            {
                if (_notificationPreferences.SoundsEnabled)
                {
                    _soundPlayer.Play(severity);
                }

                return;
            }

            // When the window is hidden, a notification carrying the product name, the terminal
            // status text, the severity and the configured expiration is queued under the
            // operation's event key.
            QueueFailureNotification(new NotificationEvent(
                session.OperationId,
                FailureNotificationKeyPrefix + session.OperationId.ToString("N"),
                _productName,
                session.Definition.GetTerminalStatus(result),
                severity,
                _failureNotificationExpiration));
        }

        /// <summary>
        /// Starts publication without waiting for it, so presenting a failure never blocks on
        /// notification delivery.
        /// </summary>
        private void QueueFailureNotification(NotificationEvent notification)
        {
            ValueTask<NotificationDeliveryResult> publication;
            try
            {
                publication = _notificationBroker.PublishAsync(notification);
            }
            catch (Exception exception)
            {
                // A synchronous throw from the broker is logged and swallowed, so a broker failure
                // cannot abort TerminalAsync.
                LogNotificationPublicationFailure(notification.EventKey, exception);
                return;
            }

            if (publication.IsCompletedSuccessfully)
            {
                // Consumes the already completed ValueTask once, as ValueTask requires; the
                // delivery result is not inspected.
                publication.GetAwaiter().GetResult();
                return;
            }

            // Pending and faulted publications are awaited in the background so that their
            // exceptions are logged instead of going unobserved.
            _ = ObserveNotificationPublicationAsync(publication, notification.EventKey);
        }

        private async Task ObserveNotificationPublicationAsync(
            ValueTask<NotificationDeliveryResult> publication,
            string eventKey)
        {
            try
            {
                await publication;
            }
            catch (Exception exception)
            {
                LogNotificationPublicationFailure(eventKey, exception);
            }
        }

        private void LogNotificationPublicationFailure(string eventKey, Exception exception)
        {
            // Logged at Warning with the event key, so a failed delivery can be traced to its
            // operation.
            _logger.LogWarning(
                exception,
                "Foreground operation notification delivery failed. NotificationEventKey={NotificationEventKey}.",
                eventKey);
        }

        private void PublishTerminalStatus(
            ForegroundOperationSession session,
            ForegroundOperationResult result,
            FailureOccurrence occurrence,
            StatusPresentationTone tone)
        {
            // The terminal text replaces the primary text and clears the detail; since the detail
            // is Clear, not Set, the terminal guard lets this event through.
            StatusPresentationEvent presentation = new(
                occurrence.Id,
                session.Definition.Owner,
                StatusFieldChange.Set(session.Definition.GetTerminalStatus(result)),
                StatusFieldChange.Clear,
                tone);
            // Stored as the operation's current presentation, so if it becomes the top again,
            // Ended replays the terminal text.
            PublishForDisplayOwner(
                session.OperationId,
                GetState(session.OperationId),
                presentation);
        }

        private void RestoreAfterInternalCancellation(Guid operationId)
        {
            lock (_presentationSync)
            {
                // Only acts when the cancelled operation currently owns the line; otherwise the
                // line already shows someone else.
                if (_displayOrder.Count == 0
                    || _displayOrder[^1] != operationId)
                {
                    return;
                }

                StatusPresentationEvent? restoredPresentation;
                // For example, with order [A, B], cancelling B shows A's stored event; with only
                // [B], or when A's state is gone, the baseline is shown. B stays in the order
                // until Ended removes it.
                if (_displayOrder.Count > 1
                    && _states.TryGetValue(_displayOrder[^2], out PresentationState? previousState))
                {
                    restoredPresentation = previousState.CurrentPresentation;
                }
                else
                {
                    restoredPresentation = _baselinePresentation;
                }

                if (restoredPresentation is not null)
                {
                    _statusPresenter.Publish(restoredPresentation);
                }
            }
        }

        /// <summary>
        /// Snapshots the presenter so it can be replayed later. Null or empty text becomes Clear
        /// rather than Set of an empty string, and the presenter's own occurrence id, source and
        /// tone are kept.
        /// </summary>
        private StatusPresentationEvent CaptureCurrentPresentation()
        {
            return new StatusPresentationEvent(
                _statusPresenter.OccurrenceId,
                _statusPresenter.Source,
                string.IsNullOrEmpty(_statusPresenter.PrimaryText)
                    ? StatusFieldChange.Clear
                    : StatusFieldChange.Set(_statusPresenter.PrimaryText),
                string.IsNullOrEmpty(_statusPresenter.DetailedText)
                    ? StatusFieldChange.Clear
                    : StatusFieldChange.Set(_statusPresenter.DetailedText),
                _statusPresenter.Tone);
        }

        private void PublishForDisplayOwner(
            Guid operationId,
            PresentationState state,
            StatusPresentationEvent presentation,
            StatusPresentationEvent? restorationPresentation = null)
        {
            lock (_presentationSync)
            {
                // Once terminal, events that set a detail are dropped; Clear and Preserve details
                // still pass. This also stops a phase update that passed PhaseChanged's unlocked
                // check just before the terminal flag was claimed.
                if (state.IsTerminal
                    && presentation.Detailed.Operation == StatusFieldOperation.Set)
                {
                    return;
                }

                // The restoration form, when given, is what a later replay shows; the transient
                // form is what appears now.
                state.CurrentPresentation = restorationPresentation ?? presentation;
                if (_displayOrder.Count > 0
                    && _displayOrder[^1] == operationId)
                {
                    // Non-top operations only update their stored presentation and never touch the
                    // visible line.
                    _statusPresenter.Publish(presentation);
                }
            }
        }

        private PresentationState GetState(Guid operationId)
        {
            // Concurrent first calls for one id may each build a state, but GetOrAdd returns the
            // same stored instance to all callers.
            return _states.GetOrAdd(operationId, static _ => new PresentationState());
        }

        private static StatusPresentationTone GetTone(LogLevel logLevel)
        {
            // Trace, Debug and None are neutral; a value outside the defined levels throws.
            return logLevel switch
            {
                LogLevel.Trace or LogLevel.Debug => StatusPresentationTone.Neutral,
                LogLevel.Information => StatusPresentationTone.Information,
                LogLevel.Warning => StatusPresentationTone.Warning,
                LogLevel.Error => StatusPresentationTone.Error,
                LogLevel.Critical => StatusPresentationTone.Critical,
                LogLevel.None => StatusPresentationTone.Neutral,
                _ => throw new ArgumentOutOfRangeException(nameof(logLevel))
            };
        }

        private static StatusPresentationTone GetFailureTone(
            ForegroundOperationOutcome outcome,
            IReadOnlyCollection<PresentedFailure> failures)
        {
            // Precedence is fixed: any unsafe-state failure makes the tone Critical, and otherwise
            // any unexpected product failure makes it Error.
            if (failures.Any(failure => failure.Decision.Classification == FailureClassification.UnrecoverableUnsafeState))
            {
                return StatusPresentationTone.Critical;
            }

            if (failures.Any(failure => failure.Decision.Classification == FailureClassification.UnexpectedProductFailure))
            {
                return StatusPresentationTone.Error;
            }

            // Otherwise Mixed outcomes and runs with recorded failures get Warning, and a Failed
            // outcome with nothing recorded gets Error, for example a failure with no exception or
            // only the operation's own cancellation.
            return outcome == ForegroundOperationOutcome.Mixed
                || failures.Count > 0
                ? StatusPresentationTone.Warning
                : StatusPresentationTone.Error;
        }

        /// <summary>
        /// Three one-shot flags (0 or 1) claimed with CompareExchange, so exactly one caller wins
        /// each claim; the reads are volatile because they happen outside the lock.
        /// CurrentPresentation is written only under the coordinator's lock.
        /// </summary>
        private sealed class PresentationState
        {
            private int _started;
            private int _userCancellationRequested;
            private int _terminal;

            public StatusPresentationEvent? CurrentPresentation { get; set; }
            public bool IsUserCancellationRequested =>
                Volatile.Read(ref _userCancellationRequested) != 0;
            public bool IsTerminal => Volatile.Read(ref _terminal) != 0;

            public bool TryClaimStarted()
            {
                return Interlocked.CompareExchange(ref _started, 1, 0) == 0;
            }

            public bool TryClaimUserCancellationRequest()
            {
                return Interlocked.CompareExchange(ref _userCancellationRequested, 1, 0) == 0;
            }

            public bool TryClaimTerminal()
            {
                return Interlocked.CompareExchange(ref _terminal, 1, 0) == 0;
            }
        }

        /// <summary>
        /// Pairs the occurrence used in a failure's log with its classification, for the aggregate
        /// log and the tone choice.
        /// </summary>
        private sealed record PresentedFailure(
            FailureOccurrence Occurrence,
            FailureDecision Decision);

        /// <summary>
        /// Reports empty text and discards handlers added to PropertyChanged.
        /// </summary>
        private sealed class NullTrayActivityPresenter : ITrayActivityPresenter
        {
            private NullTrayActivityPresenter()
            {
            }

            public string Text => string.Empty;

            public event PropertyChangedEventHandler? PropertyChanged
            {
                add { }
                remove { }
            }

            public void Begin(Guid operationId, ForegroundOperationIntent intent)
            {
            }

            public void End(Guid operationId)
            {
            }

            public static NullTrayActivityPresenter Instance { get; } = new();
        }

        private sealed class NullNotificationBroker : INotificationBroker
        {
            private NullNotificationBroker()
            {
            }

            /// <summary>
            /// Completes synchronously with Delivered, so QueueFailureNotification takes its
            /// completed path.
            /// </summary>
            public ValueTask<NotificationDeliveryResult> PublishAsync(
                NotificationEvent notification,
                CancellationToken cancellationToken = default)
            {
                return ValueTask.FromResult(NotificationDeliveryResult.Delivered());
            }

            public ValueTask<NotificationDeliveryResult> CloseAsync(
                NotificationIdentity notification,
                CancellationToken cancellationToken = default)
            {
                return ValueTask.FromResult(NotificationDeliveryResult.Delivered());
            }

            public static NullNotificationBroker Instance { get; } = new();
        }

        private sealed class DisabledNotificationPreferenceSource
            : INotificationPreferenceSource
        {
            private DisabledNotificationPreferenceSource()
            {
            }

            /// <summary>
            /// Always false, so the headless coordinator never plays a failure sound.
            /// </summary>
            public bool SoundsEnabled => false;

            public static DisabledNotificationPreferenceSource Instance { get; } =
                new();
        }

        private sealed class NullNotificationSoundPlayer : INotificationSoundPlayer
        {
            private NullNotificationSoundPlayer()
            {
            }

            public void Play(NotificationSeverity severity)
            {
            }

            public static NullNotificationSoundPlayer Instance { get; } = new();
        }

        private sealed class VisibleMainWindowPresentationState : IMainWindowPresentationState
        {
            private VisibleMainWindowPresentationState()
            {
            }

            /// <summary>
            /// Always true, so the headless coordinator never builds a failure notification.
            /// </summary>
            public bool IsVisibleToUser => true;

            public static VisibleMainWindowPresentationState Instance { get; } = new();
        }
    }
}
