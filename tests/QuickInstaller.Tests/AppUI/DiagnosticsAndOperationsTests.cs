/*
 * Tests for the UI-side failure handling: how failures are classified by owner, expectation,
 * cancellation and foreground, how the sanitizer and builder turn a product failure into a
 * diagnostic report, how the spool stores reports, how the consent coordinator gates reporting,
 * how foreground runs and batches settle their outcome, and how the notification broker replaces
 * toasts. Test doubles take the place of the token protector, notification provider, preference
 * source and sound player so nothing needs platform services. Files from the spool and consent
 * tests go to temporary paths removed in finally blocks.
 */
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Notifications;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.Models.Shared.V1.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace QuickInstaller.Tests.AppUI;

[TestClass]
public sealed class FailureClassificationTests
{
    /// <summary>
    /// Each case uses CancellationOrigin.User and, unless overridden, an inferred expectation, a
    /// default token and foreground presentation, so every call varies one input.
    /// </summary>
    private static FailureDecision Classify(Exception exception, FailureOwnership ownership, FailureExpectation expectation = FailureExpectation.Infer, CancellationToken token = default, bool foreground = true) =>
        FailureClassifier.Classify(new FailureContext(FailureOccurrence.For(exception), exception, ownership, CancellationOrigin.User, foreground, expectation, token));

    [TestMethod]
    public void Only_product_failures_are_reported_and_cancellations_by_the_owner_are_not_failures()
    {
        // A NullReferenceException owned by the product is an unexpected product failure that is
        // both reportable and shown.
        var bug = Classify(new NullReferenceException(), FailureOwnership.QuickInstallerProduct);
        (bug.Classification, bug.IsDiagnosticEligible, bug.ShouldPresent).ShouldBe((FailureClassification.UnexpectedProductFailure, true, true));

        // An I/O problem owned by an external dependency is an expected outcome and is not
        // reportable.
        var external = Classify(new IOException("disk full"), FailureOwnership.ExternalDependency);
        (external.Classification, external.IsDiagnosticEligible).ShouldBe((FailureClassification.ExpectedExternalOutcome, false));

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The token passed in is the one already cancelled, so the exception counts as a user
        // cancellation even though the expectation given is UnexpectedProductFailure; it is
        // neither reported nor shown.
        var userCancel = Classify(new OperationCanceledException(cancelled.Token), FailureOwnership.QuickInstallerProduct, FailureExpectation.UnexpectedProductFailure, cancelled.Token);
        (userCancel.Classification, userCancel.IsDiagnosticEligible, userCancel.ShouldPresent).ShouldBe((FailureClassification.UserRequestedCancellation, false, false));

        // A product failure outside the foreground is classified but not presented.
        var background = Classify(new InvalidOperationException(), FailureOwnership.QuickInstallerProduct, foreground: false);
        background.ShouldPresent.ShouldBeFalse();
        // An HttpRequestException with no status code counts as a transport failure; one carrying
        // a 404 got a response and does not.
        FailureClassifier.IsTransportFailureWithoutHttpResponse(new HttpRequestException("no route")).ShouldBeTrue();
        FailureClassifier.IsTransportFailureWithoutHttpResponse(new HttpRequestException("gone", null, System.Net.HttpStatusCode.NotFound)).ShouldBeFalse();
    }
}

[TestClass]
public sealed class DiagnosticReportTests
{
    /// <summary>
    /// Identity protector, so spool files hold the plain bytes and the test needs no platform data
    /// protection.
    /// </summary>
    private sealed class PlainProtector : IDiagnosticTokenProtector
    {
        public byte[] Protect(byte[] plaintext) => plaintext;
        public byte[] Unprotect(byte[] ciphertext) => ciphertext;
    }

    [TestMethod]
    public void The_sanitizer_removes_what_names_the_user_and_keeps_within_the_limit()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The text embeds the user profile path, an e-mail address, a query-string token and a
        // bearer token, each of which must be stripped.
        var text = $"Failed reading {Path.Combine(home, "secret", "file.txt")} for jane.doe@example.com from https://host/path?token=abc with Bearer eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln";

        var sanitized = new DiagnosticSanitizer().Sanitize(text, 200)!;

        sanitized.ShouldNotContain(home);
        sanitized.ShouldNotContain("jane.doe@example.com");
        sanitized.ShouldNotContain("token=abc");
        sanitized.ShouldNotContain("eyJhbGciOiJIUzI1NiJ9");
        // A 500-character input with limit 40 comes back at 40 characters or fewer.
        new DiagnosticSanitizer().Sanitize(new string('x', 500), 40)!.Length.ShouldBeLessThanOrEqualTo(40);
    }

    [TestMethod]
    public void A_failure_becomes_a_report_that_the_spool_keeps_once_merges_and_bounds()
    {
        // A fresh temp folder so the spool starts empty.
        var folder = Directory.CreateTempSubdirectory("qi-spool-").FullName;
        try
        {
            var builder = new DiagnosticEnvelopeBuilder(new DiagnosticSanitizer());
            // What the production provider captures, less the Windows-only elevation check.
            DiagnosticEnvelopeMetadata Metadata() => new(1, new DiagnosticProductContext("QuickInstaller", "1.0.0", "beta", "1.0.0.0"),
                new DiagnosticEnvironmentContext("Windows 11", ".NET 10", "en-US", "X64", "X64", false), new RecentStructuredEventTrail().Snapshot(),
                occurredUtc: DateTimeOffset.UtcNow, collectedUtc: DateTimeOffset.UtcNow);
            // Every report comes from a foreground product failure marked as unexpected, the case
            // the builder accepts.
            DiagnosticReportRequest Report(Exception exception) => builder.TryBuild(
                FailureContext.QuickInstaller(FailureOccurrence.For(exception), exception, true, FailureExpectation.UnexpectedProductFailure),
                Metadata())!;
            // Throws and catches so the exception carries a stack trace like a real failure.
            Exception Thrown(Func<Exception> create) { try { throw create(); } catch (Exception e) { return e; } }

            // Capacity 2 alongside a byte limit of 1,000,000; the test exercises the capacity.
            var spool = new ProtectedDiagnosticReportSpool(folder, new PlainProtector(), NullLogger<ProtectedDiagnosticReportSpool>.Instance, capacity: 2, maximumBytes: 1_000_000);
            var first = Thrown(() => new InvalidOperationException("first"));
            spool.TryAdmit(Report(first), "token-1", out _, out var added).ShouldBeTrue();
            added.ShouldBeTrue();
            // The same exception again is admitted as a merge into the first report, not a new
            // entry, and the merged report keeps the first deletion token.
            spool.TryAdmit(Report(first), "token-2", out var merged, out added).ShouldBeTrue();
            added.ShouldBeFalse();
            merged.DeletionToken.ShouldBe("token-1");
            // A different exception fills the second slot.
            spool.TryAdmit(Report(Thrown(() => new ArgumentException("second"))), "token-3", out _, out _).ShouldBeTrue();
            // A third distinct failure is refused once both slots are taken.
            spool.TryAdmit(Report(Thrown(() => new FormatException("third"))), "token-4", out _, out _).ShouldBeFalse();

            // A new spool over the same folder finds both reports, so admitted reports are kept on
            // disk, not only in memory.
            new ProtectedDiagnosticReportSpool(folder, new PlainProtector(), NullLogger<ProtectedDiagnosticReportSpool>.Instance, capacity: 2, maximumBytes: 1_000_000)
                .Snapshot().Count.ShouldBe(2);
            // The builder returns no report when the failure is marked as an expected external
            // outcome.
            builder.TryBuild(FailureContext.QuickInstaller(FailureOccurrence.For(first), first, true, FailureExpectation.ExpectedExternalOutcome), Metadata())
                .ShouldBeNull();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}

[TestClass]
public sealed class DiagnosticConsentTests
{
    [TestMethod]
    public void Withdrawing_consent_raises_the_change_and_an_interrupted_withdrawal_still_declines_on_the_next_start()
    {
        var marker = Path.Combine(Path.GetTempPath(), $"qi-consent-{Guid.NewGuid():N}.revoked");
        try
        {
            DiagnosticConsentState? stored = null;
            // Each Changed event is recorded as its before and after fresh-consent flags.
            var changes = new List<(bool Before, bool After)>();
            // The coordinator reads and writes its state through stored; the marker file is
            // checked again when a coordinator is created, as the restart below shows.
            var consent = new DiagnosticConsentCoordinator(() => stored!, state => stored = state, () => false, () => { },
                revocationStore: new FileDiagnosticConsentRevocationStore(marker));
            consent.Changed += (_, args) => changes.Add((args.Previous.IsFreshAffirmative, args.Current.IsFreshAffirmative));
            // With no stored decision yet, consent is offered.
            consent.ShouldOffer.ShouldBeTrue();

            consent.Grant();
            consent.HasFreshAffirmativeConsent.ShouldBeTrue();
            consent.Withdraw();
            consent.HasFreshAffirmativeConsent.ShouldBeFalse();
            // Grant and Withdraw each raise exactly one change, false to true and then true to
            // false.
            changes.ShouldBe([(false, true), (true, false)]);

            // A withdrawal cut off after its marker was written, before the decision was saved.
            var granted = stored! with { Decision = DiagnosticConsentDecision.Granted };
            new FileDiagnosticConsentRevocationStore(marker).MarkRevoked();
            // Creating a second coordinator over the granted state models the next start.
            var restarted = new DiagnosticConsentCoordinator(() => granted, state => stored = state, () => true, () => { },
                revocationStore: new FileDiagnosticConsentRevocationStore(marker));
            // The marker overrides the granted decision: no fresh consent and no new offer, and
            // the marker file is removed once applied.
            restarted.HasFreshAffirmativeConsent.ShouldBeFalse();
            restarted.ShouldOffer.ShouldBeFalse();
            File.Exists(marker).ShouldBeFalse();
        }
        finally
        {
            // Removes the marker if the test failed before the coordinator deleted it.
            File.Delete(marker);
        }
    }
}

[TestClass]
public sealed class ForegroundOperationTests
{
    /// <summary>
    /// Fixed texts and intent for every run; only the item names change.
    /// </summary>
    private static ForegroundOperationDefinition Definition(params string[] items) => new(
        "Tests", ForegroundOperationIntent.Update, "Updating", "Updated", "Cancelled", "Failed",
        FailureExpectation.Infer, "Some updated", items);

    [TestMethod]
    public async Task A_run_reports_its_items_outcome_and_shows_its_status()
    {
        var status = new StatusPresenter();
        // A headless presentation coordinator and a real activity gate let the runner work without
        // a window.
        var runner = new ForegroundOperationRunner(OperationPresentationCoordinator.CreateHeadless(status, NullLogger.Instance, "QuickInstaller", "Cancelling"), new FENDANIA.App.UI.Services.ForegroundActivityGate());

        // One item completed and one failed gives a Mixed outcome with a count of one each.
        var mixed = await runner.RunAsync(Definition("a", "b"), (session, _) =>
        {
            session.RecordItemCompleted("a");
            session.RecordItemFailed("b", new IOException("locked"));
            return Task.CompletedTask;
        });
        mixed.Outcome.ShouldBe(ForegroundOperationOutcome.Mixed);
        (mixed.Counts.Completed, mixed.Counts.Failed).ShouldBe((1, 1));

        // An exception escaping the delegate is caught by the runner and becomes a Failed outcome
        // instead of propagating.
        var failed = await runner.RunAsync(Definition("a"), (_, _) => throw new InvalidOperationException("broken"));
        failed.Outcome.ShouldBe(ForegroundOperationOutcome.Failed);

        // A user cancellation requested inside the run, followed by the token check, ends as
        // Cancelled rather than Failed.
        var cancelled = await runner.RunAsync(Definition("a"), (session, token) =>
        {
            session.RequestUserCancellation();
            token.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        });
        cancelled.Outcome.ShouldBe(ForegroundOperationOutcome.Cancelled);
    }

    [TestMethod]
    public void A_batch_result_is_mixed_failed_or_cancelled_by_its_items()
    {
        // Records the given steps against a fresh two-item batch and returns the outcome for the
        // given cancellation flag.
        ForegroundOperationOutcome Outcome(bool cancellationRequested, params Action<ForegroundOperationBatch>[] record)
        {
            var batch = new ForegroundOperationBatch(["a", "b"]);
            foreach (var step in record) step(batch);
            return batch.BuildResult(cancellationRequested).Outcome;
        }

        Outcome(false, b => b.RecordCompleted("a"), b => b.RecordCompleted("b")).ShouldBe(ForegroundOperationOutcome.Completed);
        Outcome(false, b => b.RecordCompleted("a"), b => b.RecordFailed("b", new IOException())).ShouldBe(ForegroundOperationOutcome.Mixed);
        // Every item failed gives Failed even with cancellation requested, so failures outrank the
        // cancellation.
        Outcome(true, b => b.RecordFailed("a", new IOException()), b => b.RecordFailed("b", new IOException())).ShouldBe(ForegroundOperationOutcome.Failed);
        // With cancellation requested, one completed item and one never recorded gives Cancelled.
        Outcome(true, b => b.RecordCompleted("a")).ShouldBe(ForegroundOperationOutcome.Cancelled);
        // Without cancellation, the same unfinished batch counts as Mixed.
        Outcome(false, b => b.RecordCompleted("a")).ShouldBe(ForegroundOperationOutcome.Mixed);
        // Recording a second result for an item already completed throws.
        Should.Throw<InvalidOperationException>(() => Outcome(false, b => b.RecordCompleted("a"), b => b.RecordCancelled("a")));
    }
}

[TestClass]
public sealed class NotificationTests
{
    /// <summary>
    /// Records delivered messages; CloseAsync removes the oldest one, which in this test is always
    /// the toast being replaced.
    /// </summary>
    private sealed class RecordingProvider : IQuickInstallerNotificationProvider
    {
        public readonly List<string> Shown = [];

        public ValueTask<NotificationDeliveryResult> DeliverAsync(NotificationEvent notification, Action<NotificationIdentity> onDismissed, CancellationToken cancellationToken = default)
        {
            Shown.Add(notification.Message);
            return ValueTask.FromResult(NotificationDeliveryResult.Delivered());
        }

        public ValueTask<NotificationDeliveryResult> CloseAsync(NotificationIdentity notification, CancellationToken cancellationToken = default)
        {
            Shown.RemoveAt(0);
            return ValueTask.FromResult(NotificationDeliveryResult.Delivered());
        }
    }

    /// <summary>
    /// One object serves as both the preference source and the sound player, and counts plays.
    /// </summary>
    private sealed class Preferences : INotificationPreferenceSource, INotificationSoundPlayer
    {
        public bool SoundsEnabled { get; set; }

        public int Played;

        public void Play(NotificationSeverity severity) => Played++;
    }

    /// <summary>
    /// Every event uses the same key, so each new one replaces the previous toast.
    /// </summary>
    private static NotificationEvent Updates(string message) =>
        new(Guid.NewGuid(), "updates-available", "Updates", message, NotificationSeverity.Information, TimeSpan.FromMinutes(5));

    [TestMethod]
    public async Task A_toast_replaces_the_one_with_its_key_sounds_only_when_allowed_and_never_shows_a_path()
    {
        var provider = new RecordingProvider();
        var preferences = new Preferences();
        // preferences is passed twice, once as the preference source and once as the sound player.
        using var broker = new NotificationBroker(preferences, provider, preferences, NullLogger<NotificationBroker>.Instance);

        // Published with sounds off, so this toast plays nothing.
        await broker.PublishAsync(Updates("2 updates available"));
        preferences.SoundsEnabled = true;
        await broker.PublishAsync(Updates("3 updates available"));

        // Only the second toast remains, and only it made a sound.
        provider.Shown.ShouldBe(["3 updates available"]);
        preferences.Played.ShouldBe(1);
        // The event constructor itself rejects a message that contains a file path.
        Should.Throw<ArgumentException>(() => Updates("Log written to C:\\Users\\me\\qi.log"));
    }
}
