/*
 * Holds one snapshot taken by Capture and compares later observations with it through DiffersFrom.
 * Consume records a seen difference, so VerifyAsync can succeed without polling. Otherwise
 * VerifyAsync waits through InstallReflectionWaiter using the caller's refresh and delay.
 * VerifyAsync returns false unless Capture ran first, and it clears the snapshot once past that
 * check.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using FENDANIA.App.Models;
using FENDANIA.App.UI.ViewModels;
using ZalnoRia.Core.WPF.Localization;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Captures "before" software metadata for install/update verification and reports after the Windows uninstall registry refreshes.
/// </summary>
internal sealed class InstallObservationTracker
{
    private readonly IAppRowViewModel _row;
    private readonly Func<InstallObservation> _observe;
    private InstallObservation? _installObservation;
    private bool _installObservationChanged;

    public InstallObservationTracker(IAppRowViewModel row, Func<InstallObservation> observe)
    {
        _row = row;
        _observe = observe;
    }

    public void Capture()
    {
        _installObservation = _observe();
        _installObservationChanged = false;
    }

    public void Clear()
    {
        _installObservation = null;
        _installObservationChanged = false;
    }

    public bool Consume() => Consume(_observe());

    internal bool Consume(InstallObservation current)
    {
        // Without a snapshot nothing can be compared; a recorded change stays set until Capture or
        // Clear resets it.
        if (_installObservation is null || !_installObservation.DiffersFrom(current))
        {
            return false;
        }

        _installObservationChanged = true;
        return true;
    }

    public async Task<bool> VerifyAsync(
        Func<Task> refresh,
        Func<TimeSpan, Task> delay)
    {
        InstallObservation? beforeInstall = _installObservation;
        if (beforeInstall is null)
        {
            return false;
        }

        try
        {
            // A pending restart counts as success at once, and the finally block still clears the
            // snapshot.
            if (_row is IUpdateSWInstaller { RestartRequired: true })
            {
                return true;
            }

            SWPackageStatus swStatus = _row.SWStatus.Status;
            string swStatusText = _row.SWStatus.StatusText;
            // Keeps the status value but shows the completed text while waiting.
            _row.SWStatus.SetStatus(swStatus, Loc.Get("Status.UpdateCompleted"));
            AppRowReporting.SetDebug(_row, Loc.Get("Status.UpdateCompleted"), "Update completed, refreshing...");

            // A change already recorded by Consume skips the waiter entirely.
            bool observedChange = _installObservationChanged ||
                await InstallReflectionWaiter.WaitAsync(beforeInstall, _observe, refresh, delay);
            if (observedChange)
            {
                // The status and text captured before the update are restored here.
                _row.SWStatus.SetStatus(swStatus, swStatusText);
                return true;
            }

            // The warning carries the version observed now, or empty text when it is null.
            AppRowReporting.SetWarning(
                _row,
                Loc.Get("Status.UpdateCompletedVersionUnchanged"),
                "Update completed but Windows still reports the same version: " +
                (_observe().DisplayVersion ?? string.Empty));
            return false;
        }
        catch (Exception ex)
        {
            AppRowReporting.SetError(_row, ex);
            return false;
        }
        finally
        {
            Clear();
        }
    }

    public InstallObservationTracker CreateDetachedCopy(
        IAppRowViewModel row,
        Func<InstallObservation> observe)
    {
        // The new tracker gets its own copy of the snapshot reference and flag, so clearing either
        // tracker leaves the other intact.
        return new InstallObservationTracker(row, observe)
        {
            _installObservation = _installObservation,
            _installObservationChanged = _installObservationChanged
        };
    }
}
