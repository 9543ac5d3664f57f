/*
 * Detects whether an install has shown up in the app by comparing version snapshots taken before
 * and after it. InstallObservation.From records the app's display version, two version readings
 * from its executable, a version found in the file description or comments, the display-name
 * version, and whether the source is present. WaitAsync compares a pre-install snapshot against
 * fresh captures, calling the supplied refresh and delay between attempts.
 */
using System.Diagnostics;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.ViewModels;

internal sealed record InstallObservation(
    string DisplayVersion,
    string AppExecDisplayVersion,
    string AppExecProductVersion,
    string AppExecDescriptionVersion,
    string DisplayNameVersion,
    bool IsSourcePresent)
{
    public static InstallObservation From(IUpdateSWInstaller app, bool isSourcePresent)
    {
        FileVersionInfo? info = app.ExecutableVersionInfo;

        return new InstallObservation(
            app.DisplayVersion,
            info?.GetFileVersion(false, false)?.ToString(),
            info?.GetFileVersion(false, true)?.ToString(),
            info?.FileDescription?.GetVersionInString() ?? app.Comments?.GetVersionInString(),
            app.DisplayNameVersion,
            isSourcePresent);
    }

    /// <summary>
    /// A change in any single field, including the source appearing or vanishing, counts as a
    /// difference, and two null strings compare equal.
    /// </summary>
    public bool DiffersFrom(InstallObservation current) =>
        IsSourcePresent != current.IsSourcePresent
        || !string.Equals(DisplayVersion, current.DisplayVersion, StringComparison.Ordinal)
        || !string.Equals(AppExecDisplayVersion, current.AppExecDisplayVersion, StringComparison.Ordinal)
        || !string.Equals(AppExecProductVersion, current.AppExecProductVersion, StringComparison.Ordinal)
        || !string.Equals(AppExecDescriptionVersion, current.AppExecDescriptionVersion, StringComparison.Ordinal)
        || !string.Equals(DisplayNameVersion, current.DisplayNameVersion, StringComparison.Ordinal);
}

internal static class InstallReflectionWaiter
{
    private const int PollCount = 10;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    public static async Task<bool> WaitAsync(
        InstallObservation beforeInstall,
        Func<InstallObservation> captureCurrent,
        Func<Task> refresh,
        Func<TimeSpan, Task> delay)
    {
        if (beforeInstall.DiffersFrom(captureCurrent()))
        {
            return true;
        }

        // At most ten waits of 500 ms pass before this gives up with false, so about five seconds
        // plus the time taken by each refresh.
        for (int attempt = 0; attempt < PollCount; attempt++)
        {
            await delay(PollInterval);
            await refresh();

            if (beforeInstall.DiffersFrom(captureCurrent()))
            {
                return true;
            }
        }

        return false;
    }
}
