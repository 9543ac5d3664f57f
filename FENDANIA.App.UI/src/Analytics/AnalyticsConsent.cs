/*
 * Keeps the user's usage-analytics consent and gates analytics activity with a cancellation token
 * that is cancelled whenever consent is not a fresh grant. The coordinator loads and normalizes
 * stored state once at construction, applies any pending revocation marker or installer evidence,
 * and then changes state through Grant, Decline, Withdraw and Reset. Saving a non-revoking
 * decision writes to disk first and only then updates memory, admission and observers. Revoking a
 * live grant closes the in-memory gate first and hands the disk steps to the revocation store and
 * ConsentRevocation.Persist. The settings workflow sits above this, pairing a grant with
 * identifier setup and every withdrawal or reset with queued deletion.
 */
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.ViewModels;
using System.Linq;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Stored consent record; its settable properties let Normalize derive adjusted copies through
/// with-expressions.
/// </summary>
public sealed record AnalyticsConsentState
{
    public int PolicyVersion { get; set; }
    public int CopyVersion { get; set; }
    public AnalyticsConsentDecision Decision { get; set; }
    public long DecisionUtcTicks { get; set; }
    public string ConsentLocale { get; set; } = string.Empty;
    public string ConsentAppVersion { get; set; } = string.Empty;
    /// <summary>
    /// A Granted record saved under another policy or copy version, or lacking a timestamp or
    /// either evidence string, counts as not granted.
    /// </summary>
    public bool IsFreshAffirmative =>
        PolicyVersion == AnalyticsConsentPolicy.CurrentPolicyVersion
        && CopyVersion == AnalyticsConsentPolicy.CurrentCopyVersion
        && Decision == AnalyticsConsentDecision.Granted
        && DecisionUtcTicks > 0
        && !string.IsNullOrWhiteSpace(ConsentLocale)
        && !string.IsNullOrWhiteSpace(ConsentAppVersion);
}

public static class AnalyticsConsentPolicy
{
    public const int CurrentPolicyVersion = 1;
    public const int CurrentCopyVersion = 1;
    private const int MaximumEvidenceLength = 64;

    /// <summary>
    /// Collapses unusable input to an unanswered state. Null, a version mismatch, an undefined enum
    /// value, or Granted without positive ticks or non-blank evidence all qualify. Declined and
    /// Unanswered records are kept even with blank evidence.
    /// </summary>
    public static AnalyticsConsentState Normalize(AnalyticsConsentState? persisted)
    {
        if (persisted is null
            || persisted.PolicyVersion != CurrentPolicyVersion
            || persisted.CopyVersion != CurrentCopyVersion
            || !Enum.IsDefined(persisted.Decision)
            || (persisted.Decision == AnalyticsConsentDecision.Granted
                && (persisted.DecisionUtcTicks <= 0
                    || string.IsNullOrWhiteSpace(persisted.ConsentLocale)
                    || string.IsNullOrWhiteSpace(persisted.ConsentAppVersion))))
        {
            return FreshUnanswered();
        }

        // The with-expression returns a copy, so the caller's instance is not changed when
        // evidence is truncated.
        return persisted with
        {
            ConsentLocale = BoundEvidence(persisted.ConsentLocale),
            ConsentAppVersion = BoundEvidence(persisted.ConsentAppVersion)
        };
    }

    /// <summary>
    /// Ticks stay 0 and the evidence strings stay empty, so this state can never be a fresh grant.
    /// </summary>
    public static AnalyticsConsentState FreshUnanswered() => new()
    {
        PolicyVersion = CurrentPolicyVersion,
        CopyVersion = CurrentCopyVersion,
        Decision = AnalyticsConsentDecision.Unanswered
    };

    /// <summary>
    /// A 70-character locale keeps its first 64 characters; 64 or fewer pass unchanged.
    /// </summary>
    private static string BoundEvidence(string value)
        => value.Length <= MaximumEvidenceLength
            ? value
            : value[..MaximumEvidenceLength];
}

/// <summary>
/// Carries both states so observers can tell, for example, a grant being revoked from a reset of an
/// already declined state.
/// </summary>
public sealed class AnalyticsConsentChangedEventArgs : EventArgs
{
    public AnalyticsConsentChangedEventArgs(
        AnalyticsConsentState previous,
        AnalyticsConsentState current)
    {
        Previous = previous;
        Current = current;
    }

    public AnalyticsConsentState Previous { get; }
    public AnalyticsConsentState Current { get; }
}

/// <summary>
/// Completed external-installer evidence.
/// </summary>
public sealed record AnalyticsConsentInstallerEvidence(
    string ConsentLocale,
    bool WasPresented = true,
    bool Granted = true);

public sealed class AnalyticsConsentCoordinator : IAnalyticsConsentCoordinator, IAnalyticsConsentSource, IDisposable
{
    private readonly Action<AnalyticsConsentState> _save;
    private readonly IAnalyticsConsentRevocationStore _revocationStore;
    private readonly TimeProvider _timeProvider;
    private readonly Func<string> _localeProvider;
    private readonly Func<string> _appVersionProvider;
    private readonly object _admissionSync = new();
    /// <summary>
    /// The current admission generation: a cancelled source means closed, and null means the
    /// coordinator was disposed.
    /// </summary>
    private CancellationTokenSource? _activityAdmission = new();

    /// <summary>
    /// Adapts the settings storage into load, save and installer-consume delegates for the internal
    /// constructor, which calls load exactly once.
    /// </summary>
    public AnalyticsConsentCoordinator(
        SettingsStorageService storage,
        TimeProvider? timeProvider = null,
        Func<string>? localeProvider = null,
        Func<string>? appVersionProvider = null,
        IAnalyticsConsentRevocationStore? revocationStore = null)
        : this(
            () => (storage ?? throw new ArgumentNullException(nameof(storage))).LoadAnalyticsConsent(),
            state => (storage ?? throw new ArgumentNullException(nameof(storage)))
                .SaveAnalyticsConsent(state),
            timeProvider,
            localeProvider,
            appVersionProvider,
            revocationStore ?? new FileAnalyticsConsentRevocationStore(
                storage.AnalyticsConsentRevocationFile),
            () => storage.TryConsumeInstallerAnalyticsConsentGrant())
    {
    }

    /// <summary>
    /// Installer evidence is consumed before the revocation check, so a pending revocation discards
    /// it rather than leaving it for a later start.
    /// </summary>
    internal AnalyticsConsentCoordinator(
        Func<AnalyticsConsentState> load,
        Action<AnalyticsConsentState> save,
        TimeProvider? timeProvider = null,
        Func<string>? localeProvider = null,
        Func<string>? appVersionProvider = null,
        IAnalyticsConsentRevocationStore? revocationStore = null,
        Func<AnalyticsConsentInstallerEvidence?>? tryConsumeInstallerGrant = null)
    {
        ArgumentNullException.ThrowIfNull(load);
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _revocationStore = revocationStore ?? throw new ArgumentNullException(nameof(revocationStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _localeProvider = localeProvider ?? (() => "unknown");
        _appVersionProvider = appVersionProvider ?? (() => "unknown");
        Current = AnalyticsConsentPolicy.Normalize(load());

        // Without installer evidence neither installer path runs.
        var installerEvidence = tryConsumeInstallerGrant is null ? null : tryConsumeInstallerGrant();
        // The marker is honoured before anything else, so a revocation interrupted by a crash
        // still ends as Declined.
        if (_revocationStore.IsRevocationPending)
        {
            // A pending revocation survives a crash and beats fresh installer grant evidence.
            Current = CreateDecision(AnalyticsConsentDecision.Declined, consentLocale: null);
            // IO and access failures are swallowed. If the save fails, Clear is not reached, the
            // marker stays, and the next start retries.
            try
            {
                _save(Current);
                _revocationStore.Clear();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        else if (installerEvidence?.Granted == true)
        {
            // The installer's locale is the evidence, truncated by Normalize. A save failure here
            // is not caught and escapes the constructor.
            Current = AnalyticsConsentPolicy.Normalize(CreateDecision(
                AnalyticsConsentDecision.Granted, installerEvidence.ConsentLocale));
            _save(Current);
        }
        else if (installerEvidence?.WasPresented == true)
        {
            // The prompt was shown but not accepted, so the result is Declined with the locale
            // from the provider.
            Current = AnalyticsConsentPolicy.Normalize(CreateDecision(
                AnalyticsConsentDecision.Declined));
            _save(Current);
        }

        // Admission stays open only when the startup state is a fresh grant.
        if (!Current.IsFreshAffirmative)
        {
            // Cancels the initial source, so tokens handed out before any grant are already
            // cancelled; a later grant replaces the source.
            _activityAdmission.Cancel();
        }
    }

    public AnalyticsConsentState Current { get; private set; }
    public bool HasFreshAffirmativeConsent => Current.IsFreshAffirmative;
    public event EventHandler<AnalyticsConsentChangedEventArgs>? Changed;

    /// <summary>
    /// Callers take a snapshot token; after Dispose they get a permanently cancelled one.
    /// </summary>
    public CancellationToken ActivityAdmissionToken
    {
        get
        {
            lock (_admissionSync)
            {
                return _activityAdmission?.Token ?? ClosedActivityAdmissionToken;
            }
        }
    }

    private static readonly CancellationToken ClosedActivityAdmissionToken = new(canceled: true);

    /// <summary>
    /// Always saves a new timestamped grant, even when one is already current.
    /// </summary>
    public void Grant() => PersistAfterSave(CreateDecision(
        AnalyticsConsentDecision.Granted));

    /// <summary>
    /// Only revoking a live grant needs the marker-first path; other declines are plain saves.
    /// </summary>
    public void Decline()
    {
        var decision = CreateDecision(AnalyticsConsentDecision.Declined);
        if (HasFreshAffirmativeConsent)
        {
            RevokeBeforeSave(decision);
        }
        else
        {
            PersistAfterSave(decision);
        }
    }

    /// <summary>
    /// Does nothing unless a fresh grant is current.
    /// </summary>
    public void Withdraw()
    {
        if (HasFreshAffirmativeConsent)
        {
            RevokeBeforeSave(CreateDecision(AnalyticsConsentDecision.Declined));
        }
    }

    /// <summary>
    /// Uses FreshUnanswered, so the reset state has no timestamp or evidence.
    /// </summary>
    public void Reset()
    {
        var decision = AnalyticsConsentPolicy.FreshUnanswered();
        if (HasFreshAffirmativeConsent)
        {
            RevokeBeforeSave(decision);
        }
        else
        {
            PersistAfterSave(decision);
        }
    }

    /// <summary>
    /// Stamps the current UTC time and evidence. A null locale falls back to the provider, whose
    /// default is "unknown".
    /// </summary>
    private AnalyticsConsentState CreateDecision(
        AnalyticsConsentDecision decision,
        string? consentLocale = null) => new()
    {
        PolicyVersion = AnalyticsConsentPolicy.CurrentPolicyVersion,
        CopyVersion = AnalyticsConsentPolicy.CurrentCopyVersion,
        Decision = decision,
        DecisionUtcTicks = _timeProvider.GetUtcNow().UtcTicks,
        ConsentLocale = consentLocale ?? _localeProvider(),
        ConsentAppVersion = _appVersionProvider()
    };

    /// <summary>
    /// If _save throws, Current, admission and observers are left untouched.
    /// </summary>
    private void PersistAfterSave(AnalyticsConsentState state)
    {
        var next = AnalyticsConsentPolicy.Normalize(state);
        var previous = Current;

        _save(next);
        // Admission follows the saved state before observers are notified.
        if (next.IsFreshAffirmative)
        {
            // Removes any leftover revocation marker so the next start does not turn this saved
            // grant back into Declined.
            _revocationStore.Clear();
        }
        Current = next;
        if (next.IsFreshAffirmative)
        {
            OpenActivityAdmission();
        }
        else
        {
            CloseActivityAdmission();
        }
        // PublishChange returns observer failures instead of throwing, so state and admission are
        // already updated before the rethrow.
        var observerFailure = PublishChange(previous, next);
        if (observerFailure is not null)
        {
            // Persistence succeeded first; observer failures surface to the caller.
            throw observerFailure;
        }
    }

    /// <summary>
    /// Current and the gate change before any disk step, so activity is stopped even if persistence
    /// then fails.
    /// </summary>
    private void RevokeBeforeSave(AnalyticsConsentState state)
    {
        var next = AnalyticsConsentPolicy.Normalize(state);
        var previous = Current;

        // Close the in-memory gate before disk I/O.
        Current = next;
        CloseActivityAdmission();

        // Passes the steps in order: mark revoked, save, clear the marker, then publish.
        // "usage-analytics" labels this consent kind.
        ConsentRevocation.Persist(_revocationStore.MarkRevoked, () => _save(next), _revocationStore.Clear,
            () => PublishChange(previous, next), "usage-analytics");
    }

    private Exception? PublishChange(
        AnalyticsConsentState previous,
        AnalyticsConsentState current)
        => ConsentRevocation.PublishChange(Changed, this, new AnalyticsConsentChangedEventArgs(previous, current), "usage-analytics");

    /// <summary>
    /// Replaces only a cancelled generation. An open one is kept, and null after Dispose stays
    /// null, so disposal is never undone.
    /// </summary>
    private void OpenActivityAdmission()
    {
        CancellationTokenSource? closedGeneration = null;
        lock (_admissionSync)
        {
            if (_activityAdmission?.IsCancellationRequested == true)
            {
                closedGeneration = _activityAdmission;
                _activityAdmission = new CancellationTokenSource();
            }
        }

        // Any stale task snapshotted the closed token before this replacement; disposal is
        // resource cleanup only.
        closedGeneration?.Dispose();
    }

    /// <summary>
    /// Tokens already handed out see the cancellation; cancelling an already cancelled source
    /// changes nothing.
    /// </summary>
    private void CloseActivityAdmission()
    {
        lock (_admissionSync)
        {
            _activityAdmission?.Cancel();
        }
    }

    /// <summary>
    /// The source is detached under the lock and cancelled and disposed outside it, so later reads
    /// get the closed token.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? generation;
        lock (_admissionSync)
        {
            generation = _activityAdmission;
            _activityAdmission = null;
        }

        if (generation is not null)
        {
            generation.Cancel();
            generation.Dispose();
        }
    }
}

public sealed class AnalyticsConsentSettingsWorkflow
{
    private readonly IAnalyticsConsentCoordinator _consent;
    private readonly AnalyticsIdentifierManager _identifiers;
    private readonly IAnalyticsDeletionService _deletion;
    private readonly TimeProvider _timeProvider;

    public AnalyticsConsentSettingsWorkflow(
        IAnalyticsConsentCoordinator consent,
        AnalyticsIdentifierManager identifiers,
        IAnalyticsDeletionService deletion,
        TimeProvider? timeProvider = null)
    {
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _identifiers = identifiers ?? throw new ArgumentNullException(nameof(identifiers));
        _deletion = deletion ?? throw new ArgumentNullException(nameof(deletion));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Whether usage analytics are shared now.</summary>
    public bool IsSharingEnabled => _consent.HasFreshAffirmativeConsent;

    /// <summary>
    /// Durably revokes contribution before a UI toggle completes.
    /// </summary>
    public async Task SetSharingEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        // Toggling to the state already in effect performs no save and no deletion.
        if (enabled == _consent.HasFreshAffirmativeConsent)
        {
            return;
        }

        if (enabled)
        {
            // The grant is saved before the identifier exists. If EnsureCurrentAsync fails or is
            // cancelled, the grant is withdrawn and the original exception rethrown.
            _consent.Grant();
            // A fresh identifier is required only for post-consent activity.
            try
            {
                await _identifiers.EnsureCurrentAsync(
                    _timeProvider.GetUtcNow().Year,
                    cancellationToken);
            }
            catch
            {
                // Withdraw the grant when identifier persistence fails.
                _consent.Withdraw();
                throw;
            }
            return;
        }

        await RevokeAndDeleteAsync(_consent.Withdraw, cancellationToken);
    }

    /// <summary>
    /// Reset always runs deletion as well, even when nothing was granted.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken)
        => await RevokeAndDeleteAsync(_consent.Reset, cancellationToken);

    private async Task RevokeAndDeleteAsync(
        Action revoke,
        CancellationToken cancellationToken)
    {
        // Both steps always run, and their failures are collected rather than stopping the
        // sequence.
        Exception? revocationFailure = null;
        Exception? deletionFailure = null;
        try
        {
            revoke();
        }
        catch (Exception ex)
        {
            revocationFailure = ex;
        }

        // Deletion is queued and processed even when revocation failed.
        try
        {
            await QueueAndProcessDeletionAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            deletionFailure = ex;
        }

        if (revocationFailure is not null || deletionFailure is not null)
        {
            // Only non-null failures are wrapped. If only deletion fails, the aggregate has one
            // inner exception, and a cancellation is wrapped too.
            throw new AggregateException(
                "Usage-analytics withdrawal did not complete every durable step.",
                new[] { revocationFailure, deletionFailure }.OfType<Exception>());
        }
    }

    /// <summary>
    /// The current identifier is queued before processing, so the processing pass includes it.
    /// </summary>
    private async Task QueueAndProcessDeletionAsync(CancellationToken cancellationToken)
    {
        await _identifiers.QueueCurrentForDeletionAsync(cancellationToken);
        await _deletion.ProcessPendingAsync(cancellationToken);
    }
}
