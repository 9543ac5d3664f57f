/*
 * Holds the diagnostic consent decision and changes it only through a coordinator, keeping every
 * state within the current policy rules. Each loaded or new state passes through
 * DiagnosticConsentPolicy.Normalize, which turns anything outdated or malformed into a fresh
 * Unanswered state. At construction the coordinator loads and normalizes the saved state, then
 * lets a pending revocation marker or installer evidence override it. A change that ends fresh
 * consent updates memory first and then writes the marker and the settings; any other change saves
 * first and updates memory only once the save succeeds. Both paths then notify Changed observers.
 */
using FENDANIA.App.UI.ViewModels;
using System.Linq;

namespace FENDANIA.App.UI.Diagnostics;

public sealed record DiagnosticConsentState
{
    /// <summary>
    /// Compared with the current policy constants; a mismatch makes the state neither fresh nor
    /// kept by Normalize.
    /// </summary>
    public int PolicyVersion { get; set; }
    public int CopyVersion { get; set; }
    public DiagnosticConsentDecision Decision { get; set; }
    /// <summary>
    /// UTC ticks from the coordinator's time provider; zero in a FreshUnanswered state.
    /// </summary>
    public long DecisionUtcTicks { get; set; }
    /// <summary>
    /// Locale and app version are evidence of the decision; Normalize cuts each to 64 characters.
    /// </summary>
    public string ConsentLocale { get; set; } = string.Empty;
    public string ConsentAppVersion { get; set; } = string.Empty;
    /// <summary>
    /// Only a Granted decision recorded under the current policy and copy versions, with a positive
    /// timestamp and non-blank locale and app version, counts as consent that allows new reports.
    /// </summary>
    public bool IsFreshAffirmative =>
        PolicyVersion == DiagnosticConsentPolicy.CurrentPolicyVersion
        && CopyVersion == DiagnosticConsentPolicy.CurrentCopyVersion
        && Decision == DiagnosticConsentDecision.Granted
        && DecisionUtcTicks > 0
        && !string.IsNullOrWhiteSpace(ConsentLocale)
        && !string.IsNullOrWhiteSpace(ConsentAppVersion);
}

public static class DiagnosticConsentPolicy
{
    public const int CurrentPolicyVersion = 1;
    public const int CurrentCopyVersion = 1;
    private const int MaximumEvidenceLength = 64;

    public static DiagnosticConsentState Normalize(DiagnosticConsentState? persisted)
    {
        // Only a Granted decision needs a timestamp and evidence; a Declined or Unanswered state
        // with blank evidence or zero ticks is kept.
        if (persisted is null
            || persisted.PolicyVersion != CurrentPolicyVersion
            || persisted.CopyVersion != CurrentCopyVersion
            || !Enum.IsDefined(persisted.Decision)
            || (persisted.Decision == DiagnosticConsentDecision.Granted
                && (persisted.DecisionUtcTicks <= 0
                    || string.IsNullOrWhiteSpace(persisted.ConsentLocale)
                    || string.IsNullOrWhiteSpace(persisted.ConsentAppVersion))))
        {
            return FreshUnanswered();
        }

        // The with expression copies the record, so the persisted instance is left unchanged.
        return persisted with
        {
            ConsentLocale = BoundEvidence(persisted.ConsentLocale),
            ConsentAppVersion = BoundEvidence(persisted.ConsentAppVersion)
        };
    }

    /// <summary>
    /// Current versions, an Unanswered decision, zero ticks and empty evidence; Reset saves this
    /// state.
    /// </summary>
    public static DiagnosticConsentState FreshUnanswered() => new()
    {
        PolicyVersion = CurrentPolicyVersion,
        CopyVersion = CurrentCopyVersion,
        Decision = DiagnosticConsentDecision.Unanswered
    };

    /// <summary>
    /// For example, an 80-character locale keeps only its first 64 characters.
    /// </summary>
    private static string BoundEvidence(string value)
        => value.Length <= MaximumEvidenceLength
            ? value
            : value[..MaximumEvidenceLength];
}

public sealed class DiagnosticConsentChangedEventArgs : EventArgs
{
    public DiagnosticConsentChangedEventArgs(
        DiagnosticConsentState previous,
        DiagnosticConsentState current)
    {
        Previous = previous;
        Current = current;
    }

    public DiagnosticConsentState Previous { get; }
    public DiagnosticConsentState Current { get; }
}

/// <summary>
/// Completed external-installer evidence.
/// </summary>
public sealed record DiagnosticConsentInstallerEvidence(
    string ConsentLocale,
    bool WasPresented = true,
    bool Granted = true);

public sealed class DiagnosticConsentCoordinator : IDiagnosticConsentCoordinator
{
    private readonly Action<DiagnosticConsentState> _save;
    private readonly Action _markOffered;
    private readonly IDiagnosticConsentRevocationStore _revocationStore;
    private readonly TimeProvider _timeProvider;
    private readonly Func<string> _localeProvider;
    private readonly Func<string> _appVersionProvider;
    /// <summary>
    /// Read from storage once at construction; after that, only MarkOffered changes it.
    /// </summary>
    private bool _offered;

    public DiagnosticConsentCoordinator(
        SettingsStorageService storage,
        Func<string>? locale = null,
        Func<string>? appVersion = null,
        TimeProvider? timeProvider = null,
        IDiagnosticConsentRevocationStore? revocationStore = null)
        : this(
            () => (storage ?? throw new ArgumentNullException(nameof(storage))).LoadDiagnosticConsent(),
            state => (storage ?? throw new ArgumentNullException(nameof(storage)))
                .SaveDiagnosticConsent(state),
            () => storage.DiagnosticConsentOffered,
            () => storage.MarkDiagnosticConsentOffered(),
            timeProvider,
            locale,
            appVersion,
            revocationStore ?? new FileDiagnosticConsentRevocationStore(
                storage.DiagnosticConsentRevocationFile),
            () => storage.TryConsumeInstallerDiagnosticConsentGrant())
    {
    }

    /// <summary>
    /// Order matters: the state is loaded and normalized first, then a pending revocation outranks
    /// installer evidence, and an installer grant outranks a prompt that was only presented.
    /// </summary>
    internal DiagnosticConsentCoordinator(
        Func<DiagnosticConsentState> load,
        Action<DiagnosticConsentState> save,
        Func<bool> isOffered,
        Action markOffered,
        TimeProvider? timeProvider = null,
        Func<string>? localeProvider = null,
        Func<string>? appVersionProvider = null,
        IDiagnosticConsentRevocationStore? revocationStore = null,
        Func<DiagnosticConsentInstallerEvidence?>? tryConsumeInstallerGrant = null)
    {
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(isOffered);
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _markOffered = markOffered ?? throw new ArgumentNullException(nameof(markOffered));
        _revocationStore = revocationStore ?? throw new ArgumentNullException(nameof(revocationStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _localeProvider = localeProvider ?? (() => "unknown");
        _appVersionProvider = appVersionProvider ?? (() => "unknown");
        Current = DiagnosticConsentPolicy.Normalize(load());
        _offered = isOffered();

        // Called before the revocation check, so it runs even when a pending revocation wins.
        var installerEvidence = tryConsumeInstallerGrant is null ? null : tryConsumeInstallerGrant();
        if (_revocationStore.IsRevocationPending)
        {
            Current = CreateDecision(DiagnosticConsentDecision.Declined, consentLocale: null);
            // An IO or access failure is swallowed: the marker stays, Current is already Declined
            // in memory, and the next launch applies the revocation again.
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
            // A null installer locale falls back to the locale provider, but a blank one does not:
            // CreateDecision keeps it, and Normalize then turns the Granted state into a fresh
            // Unanswered one, which is what gets saved.
            Current = DiagnosticConsentPolicy.Normalize(CreateDecision(
                DiagnosticConsentDecision.Granted, installerEvidence.ConsentLocale));
            // Unlike in the revocation branch, a save failure here is not caught and leaves the
            // constructor.
            _save(Current);
        }
        else if (installerEvidence?.WasPresented == true)
        {
            Current = DiagnosticConsentPolicy.Normalize(CreateDecision(
                DiagnosticConsentDecision.Declined));
            _save(Current);
        }
    }

    public DiagnosticConsentState Current { get; private set; }
    public bool HasFreshAffirmativeConsent => Current.IsFreshAffirmative;
    /// <summary>
    /// Raised after changes made through the public methods; the constructor's overrides raise
    /// nothing.
    /// </summary>
    public event EventHandler<DiagnosticConsentChangedEventArgs>? Changed;

    /// <summary>
    /// The first-use offer is made once, and only while no decision stands.
    /// </summary>
    public bool ShouldOffer => !_offered && Current.Decision == DiagnosticConsentDecision.Unanswered;

    public void MarkOffered()
    {
        // Memory first, so a failed save still keeps the offer from repeating in this session.
        _offered = true;
        _markOffered();
    }

    public void Grant() => PersistAfterSave(CreateDecision(
        DiagnosticConsentDecision.Granted));

    public void Decline()
    {
        var decision = CreateDecision(DiagnosticConsentDecision.Declined);
        // Only the loss of fresh consent takes the revocation path; declining from Unanswered or
        // an outdated state just saves.
        if (HasFreshAffirmativeConsent)
        {
            RevokeBeforeSave(decision);
        }
        else
        {
            PersistAfterSave(decision);
        }
    }

    public void Withdraw()
    {
        // Without fresh consent there is nothing to withdraw: no save and no Changed event.
        if (HasFreshAffirmativeConsent)
        {
            RevokeBeforeSave(CreateDecision(DiagnosticConsentDecision.Declined));
        }
    }

    public void Reset()
    {
        var decision = DiagnosticConsentPolicy.FreshUnanswered();
        // From fresh consent, Reset revokes first, so reports stop before the Unanswered state
        // reaches disk.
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
    /// A null locale uses the locale provider, which defaults to "unknown", as the app version
    /// does; the timestamp is the time provider's current UTC ticks.
    /// </summary>
    private DiagnosticConsentState CreateDecision(
        DiagnosticConsentDecision decision,
        string? consentLocale = null) => new()
    {
        PolicyVersion = DiagnosticConsentPolicy.CurrentPolicyVersion,
        CopyVersion = DiagnosticConsentPolicy.CurrentCopyVersion,
        Decision = decision,
        DecisionUtcTicks = _timeProvider.GetUtcNow().UtcTicks,
        ConsentLocale = consentLocale ?? _localeProvider(),
        ConsentAppVersion = _appVersionProvider()
    };

    private void PersistAfterSave(DiagnosticConsentState state)
    {
        var next = DiagnosticConsentPolicy.Normalize(state);
        var previous = Current;

        // Save runs before memory changes, so a failed save leaves the previous state untouched
        // and the exception reaches the caller.
        _save(next);
        // A grant clears any marker left by an earlier failed clear, since a pending marker would
        // turn this saved grant into Declined at the next launch.
        if (next.IsFreshAffirmative)
        {
            _revocationStore.Clear();
        }
        Current = next;
        // Observer failures come back only after every handler has run; the new state stays in
        // place when one is thrown.
        var observerFailure = PublishChange(previous, next);
        if (observerFailure is not null)
        {
            throw observerFailure;
        }
    }

    private void RevokeBeforeSave(DiagnosticConsentState state)
    {
        var next = DiagnosticConsentPolicy.Normalize(state);
        var previous = Current;

        // Stop new reports before disk I/O.
        Current = next;

        // The marker is written before the settings save, so a crash between them still leaves a
        // revocation that the constructor applies on the next launch. Failures arrive as an
        // AggregateException after the observers have run, with Current already at the new state.
        ConsentRevocation.Persist(_revocationStore.MarkRevoked, () => _save(next), _revocationStore.Clear,
            () => PublishChange(previous, next), "diagnostic");
    }

    /// <summary>
    /// Returns the observer failure rather than throwing it, so each caller decides when to throw.
    /// </summary>
    private Exception? PublishChange(
        DiagnosticConsentState previous,
        DiagnosticConsentState current)
        => ConsentRevocation.PublishChange(Changed, this, new DiagnosticConsentChangedEventArgs(previous, current), "diagnostic");
}
