/*
 * Decides whether to show the selected release-note entry once after an upgrade, and records that
 * decision in a persisted state. The constructor loads the stored state and sets the eligibility
 * flags. PresentIfEligibleAsync then shows the entry through the presenter and saves an
 * acknowledgement. PersistBaselineOnGracefulExit, also reached from Dispose, saves the current
 * version as the baseline, and a later, higher version on the same channel is compared against it.
 * The in-memory _state mirrors what was last loaded or saved, and each save writes a copied and
 * edited whole record.
 */
using Microsoft.Extensions.Logging;

using FENDANIA.Models.Shared;
using QI.ReleaseNotes;

namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>
///     Coordinates first main-window presentation of the selected embedded release notes.
///     Members are not thread-safe and are called from the UI thread.
/// </summary>
public sealed class ReleaseNotesPresentationCoordinator : IReleaseNotesPresentationCoordinator, IDisposable
{
    /// <summary>
    /// Serializes presentation so that two overlapping calls cannot both pass the checks and show
    /// the dialog twice.
    /// </summary>
    private readonly SemaphoreSlim _presentationGate = new(1, 1);
    private readonly ReleaseNotesPresentationMarker _selectedMarker;
    private readonly ReleaseNotesPresentationVersion _currentVersion;
    private readonly ReleaseNotesDialogViewModel _viewModel;
    private readonly IReleaseNotesPresentationMarkerStore _store;
    private readonly IReleaseNotesPresenter _presenter;
    private readonly ILogger<ReleaseNotesPresentationCoordinator> _logger;
    private bool _completed;
    private bool _eligible;
    private bool _disposed;
    private ReleaseNotesPresentationState _state = ReleaseNotesPresentationState.Fresh();
    /// <summary>
    /// Holds the marker to save as pending at exit when the entry was eligible but not
    /// acknowledged, so that the next launch retries it.
    /// </summary>
    private ReleaseNotesPresentationMarker? _pendingMarker;
    /// <summary>
    /// Set once the dialog has been shown, even if saving then fails, so that a failed save never
    /// shows it again in the same session.
    /// </summary>
    private bool _presentedThisSession;

    public ReleaseNotesPresentationCoordinator(
        ReleaseNoteEntry selectedEntry,
        ReleaseNotesChannel channel,
        int detailsExpandedItemLimit,
        IReleaseNotesPresentationMarkerStore store,
        IReleaseNotesPresenter presenter,
        ILogger<ReleaseNotesPresentationCoordinator> logger)
    {
        ArgumentNullException.ThrowIfNull(selectedEntry);
        if (string.IsNullOrWhiteSpace(selectedEntry.Version))
        {
            throw new ArgumentException("The selected release-note entry must have a version.", nameof(selectedEntry));
        }
        _selectedMarker = new ReleaseNotesPresentationMarker(selectedEntry.Id, selectedEntry.Version);
        _currentVersion = new ReleaseNotesPresentationVersion(
            NormalizeChannel(channel, selectedEntry.Version),
            selectedEntry.Version);
        _viewModel = new ReleaseNotesDialogViewModel(selectedEntry, detailsExpandedItemLimit);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Runs last because it reads the store, the logger, the selected marker and the current
        // version set above.
        LoadEligibility();
    }

    public async ValueTask<bool> PresentIfEligibleAsync(
        Func<bool> isWindowReady,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(isWindowReady);
        // This is a cheap check made before waiting on the gate. It is repeated inside because
        // another call may have finished while this one waited.
        if (!_eligible || _completed || _presentedThisSession || !isWindowReady())
        {
            return false;
        }

        await _presentationGate.WaitAsync(cancellationToken);
        try
        {
            if (!_eligible || _completed || _presentedThisSession || !isWindowReady())
            {
                return false;
            }

            // If presenting throws, nothing is recorded and the session flag stays false, so a
            // later call may try again.
            await _presenter.PresentAsync(_viewModel, cancellationToken);
            _presentedThisSession = true;
            var priorState = _state;
            try
            {
                _state = _state with
                {
                    Acknowledgement = ReleaseNotesPresentationMarkerReadResult.Valid(_selectedMarker),
                    Baseline = _currentVersion,
                    PendingMarker = null
                };
                _store.Save(_state);
                _completed = true;
                _eligible = false;
                _pendingMarker = null;
            }
            catch (Exception exception)
            {
                // On a failed save the state is rolled back while _eligible and _pendingMarker
                // stay set. The exit save then writes the current baseline with the selected
                // marker as pending, and the next launch presents the entry again.
                _state = priorState;
                _logger.LogWarning(exception,
                    "Release-note presentation completed, but its marker could not be saved.");
            }
            // Returns true whenever the dialog was shown, whether or not the save worked.
            return true;
        }
        finally
        {
            _presentationGate.Release();
        }
    }

    private void LoadEligibility()
    {
        try
        {
            _state = _store.Load();
            _completed = _state.Acknowledgement.State == ReleaseNotesPresentationMarkerReadState.Valid
                && _state.Acknowledgement.Marker == _selectedMarker;
            if (_state.Acknowledgement.State == ReleaseNotesPresentationMarkerReadState.Malformed)
            {
                _logger.LogWarning(
                    "The persisted release-note presentation marker is malformed; it cannot establish an upgrade.");
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "The release-note presentation state could not be loaded; it cannot establish an upgrade.");
            // A load failure leaves _eligible false, and the exit save then writes only the
            // current baseline onto a fresh state.
            _state = ReleaseNotesPresentationState.Fresh();
            return;
        }
        if (_completed)
        {
            return;
        }
        // A pending marker from an earlier session means the entry was due but never acknowledged,
        // so it stays eligible regardless of version.
        if (_state.PendingMarker == _selectedMarker)
        {
            _eligible = true;
            _pendingMarker = _selectedMarker;
            return;
        }
        var baseline = _state.Baseline;
        if (baseline is null
            && _state.Acknowledgement.State == ReleaseNotesPresentationMarkerReadState.Valid)
        {
            // The marker predates version metadata; its version is inferred from the acknowledged marker.
            baseline = InferVersion(_state.Acknowledgement.Marker);
        }
        // Only a strict increase on the same channel counts as an upgrade. A fresh install has no
        // baseline and stays ineligible. Unparseable versions compare as equal, so they never
        // qualify.
        if (baseline is not null
            && baseline.Channel == _currentVersion.Channel
            && CompareProductVersions(_currentVersion.Version, baseline.Version) > 0)
        {
            _eligible = true;
            _pendingMarker = _selectedMarker;
        }
    }

    public void PersistBaselineOnGracefulExit()
    {
        // Skips the save when the entry is already acknowledged, because that save already wrote
        // the current baseline. It also skips it when neither the baseline nor the pending marker
        // would change.
        if (_disposed || _completed
            || (_state.Baseline == _currentVersion && _state.PendingMarker == _pendingMarker))
        {
            return;
        }
        try
        {
            _state = _state with
            {
                Baseline = _currentVersion,
                PendingMarker = _pendingMarker
            };
            _store.Save(_state);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "The release-note version baseline could not be saved at application exit.");
        }
    }

    private static ReleaseNotesPresentationVersion? InferVersion(ReleaseNotesPresentationMarker marker)
    {
        if (!TryGetComparableProductVersion(marker.Version, out var version))
        {
            return null;
        }
        return new ReleaseNotesPresentationVersion(
            version.Revision > 0 ? ReleaseNotesChannel.Main : ReleaseNotesChannel.Release,
            marker.Version);
    }

    private static ReleaseNotesChannel NormalizeChannel(ReleaseNotesChannel channel, string version)
    {
        // An unlabelled build with a revision is treated as a main build.
        if (channel == ReleaseNotesChannel.None
            && TryGetComparableProductVersion(version, out var productVersion)
            && productVersion.Revision > 0)
        {
            return ReleaseNotesChannel.Main;
        }
        // An unlabelled build without a revision, or with an unparseable version, is treated as a
        // release build, and any explicit channel passes through unchanged.
        return channel == ReleaseNotesChannel.None ? ReleaseNotesChannel.Release : channel;
    }

    private static int CompareProductVersions(string left, string right)
    {
        return TryGetComparableProductVersion(left, out var leftVersion)
            && TryGetComparableProductVersion(right, out var rightVersion)
            ? leftVersion.CompareTo(rightVersion)
            : 0;
    }

    private static bool TryGetComparableProductVersion(string? value, out Version version)
    {
        if (!Version.TryParse(value, out var parsed) || parsed.Major < 0 || parsed.Minor < 0 || parsed.Build < 0)
        {
            version = new Version();
            return false;
        }
        version = new Version(parsed.Major, parsed.Minor, parsed.Build, Math.Max(parsed.Revision, 0));
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Persists before setting _disposed because the save skips itself once _disposed is true.
        PersistBaselineOnGracefulExit();
        _disposed = true;
        _presentationGate.Dispose();
    }
}
