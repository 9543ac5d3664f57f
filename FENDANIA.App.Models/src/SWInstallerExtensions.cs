/*
 * Turns the server's update result for each installed-app row into the row's badge, text and
 * update flags. ApplyUpdateMatch stores the catalog match and calls SetAppUpdateStatus. That
 * method runs SetAppUpdate to copy the server verdict into the row and ApplyRememberedStatus to
 * lay ignore and restart state on top, then settles the final badge and text. ForgetUpdateVerdict
 * and MarkPackageInstallSatisfied clear a cached verdict, and RestoreCachedUpdateVerdict replays
 * it. List helpers count, order and bulk-set rows, skipping ignored and restart-pending rows where
 * they would change state.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.App.Models;

public static class SWInstallerExtensions
{
    /// <summary>
    /// With includeErrors false, an installer with HasError set counts as no software; a null
    /// installer never counts.
    /// </summary>
    public static bool HasSoftware(this SWInstaller? swInstaller, bool includeErrors = false) =>
        swInstaller != null && (includeErrors || swInstaller.HasError == false);

    /// <summary>
    /// Flags are tested in a fixed order, so an app flagged both portable and MSI reports Portable;
    /// with no flag set it falls back to Exe.
    /// </summary>
    public static DisplayPackageType GetPackageType<T>(this T item) where T: ILocalApp
    {
        if (item.IsPortable)
            return DisplayPackageType.Portable;
        if (item.IsMsix)
            return DisplayPackageType.Msix;
        if (item.IsMsi)
            return DisplayPackageType.Msi;
        return DisplayPackageType.Exe;
    }

    /// <summary>
    /// Uses the same flag order as GetPackageType and treats the catalog type as a bit set, so a
    /// catalog value with both the Msi and Exe bits matches a local MSI or EXE app but not a
    /// portable one.
    /// </summary>
    public static bool MatchesLocalAppType(this PackageType catalogType, ILocalApp localApp)
    {
        var localType = localApp.IsPortable ? PackageType.Portable
                      : localApp.IsMsix ? PackageType.Msix
                      : localApp.IsMsi ? PackageType.Msi
                      : PackageType.Exe;
        return (catalogType & localType) != 0;
    }

    /// <summary>
    /// Any exception from a search is shown in an error message box instead of propagating; the
    /// ProcessLibrary search is skipped when no install executable name is known.
    /// </summary>
    public static void OnSearchWeb(this IUpdateSWInstaller app, SearchWebType searchType)
    {
        try
        {
            switch (searchType)
            {
                case SearchWebType.Google:
                    SearchWeb.SearchGoogle(app.AppName.CleanAppName(), false);
                    break;
                case SearchWebType.ProcessLibrary:
                    if (!string.IsNullOrEmpty(app.InstallExecutableName))
                    {
                        SearchWeb.SearchProcessInfo(app.InstallExecutableName);
                    }
                    break;
                case SearchWebType.ShouldIRemoveIt:
                    SearchWeb.SearchShouldIRemoveIt(app.AppName.CleanAppName());
                    break;
            }
        }
        catch (Exception e)
        {
            e.ShowErrorMessageBox(true);
        }
    }

    public static LocalAppSettings? ApplyRememberedStatus(this IUpdateSWInstaller app)
    {
        // Ignored is applied only after a successful check with an installer present, so an
        // unchecked row keeps its own state.
        if (app.SWStatus.HasSuccessfulUpdateCheck
            && app.HasSoftwareInstaller && app.IsIgnored())
        {
            app.SWStatus.SetUpdate(AppUpdateState.Ignored, Loc.Get("Status.Ignored"));
        }

        // The pending-restart flag is refreshed for every row, ignored or not; when set, the
        // restart text is written after any Ignored status above.
        app.SWStatus.SetPendingRestart(app.RestartRequired);
        if (app.RestartRequired)
        {
            app.SWStatus.StatusText = Loc.Get("Status.RestartRequired");
        }

        return app.AppSettings;

    }

    /// <summary>
    /// The order of checks matters: missing definition, then restart, then server error, and only
    /// then the server verdict. A restart-pending row therefore returns early with its cached
    /// verdict left as it was.
    /// </summary>
    public static SWPackageStatus SetAppUpdate(this IUpdateSWInstaller app)
    {
        if (app.SoftwareInstaller == null)
        {
            // No definition - forget any stale verdict to avoid wrong status.
            app.ForgetUpdateVerdict();
            if (app.IsSubmittedByMe)
            {
                return SWPackageStatus.SubmittedByMe;
            }
            // SubmittedByMe wins over Submitted; a row that is neither submitted nor matched is
            // NoDefinitionAvailable.
            return app.IsSubmitted ? SWPackageStatus.Submitted : SWPackageStatus.NoDefinitionAvailable;
        }

        if (app.RestartRequired)
        {
            return SWPackageStatus.RestartRequired;
        }

        if (app.SoftwareInstaller.HasError)
        {
            // Don't keep a previous verdict when the server returned an error.
            app.ForgetUpdateVerdict();
            return SWPackageStatus.HasServerError;
        }

        // Verdict comes from the server (single source of truth).
        app.UpdateVerdict = app.SoftwareInstaller.UpdateVerdict;
        app.UpdateKind    = app.SoftwareInstaller.UpdateKind;

        var superseded = app.SoftwareInstaller.IsSuperseded;
        app.UpdateSuperseded = superseded;
        app.SWStatus.IsSuperseded = superseded;

        // Example: verdict true with kind Patch gives MinorUpdateAvailable, so IsMinorUpdate
        // becomes true and IsMajorUpdate false.
        var status = ToUpdateStatus(app.UpdateVerdict, app.UpdateKind);
        app.IsMinorUpdate = status == SWPackageStatus.MinorUpdateAvailable;
        app.IsMajorUpdate = status == SWPackageStatus.MajorUpdateAvailable;

        return status;
    }

    /// <summary>
    /// Marks the package as up to date locally and clears the cached update verdict.
    /// </summary>
    public static void MarkPackageInstallSatisfied(this IUpdateSWInstallerViewModel app)
    {
        // Clears the installer's copy as well as the row's, so a later SetAppUpdate reading the
        // installer does not bring the update back.
        if (app.SoftwareInstaller is { } installer)
        {
            installer.UpdateVerdict = false;
            installer.UpdateKind = UpdateKind.Unknown;
            installer.IsSuperseded = false;
        }

        app.UpdateVerdict = false;
        app.UpdateKind = UpdateKind.Unknown;
        app.UpdateSuperseded = false;
        app.IsMinorUpdate = false;
        app.IsMajorUpdate = false;
        app.SWStatus.IsSuperseded = false;
        app.SWStatus.ClearUpdateVerdictStale();
        app.SWStatus.SetUpdate(AppUpdateState.UpToDate, Loc.Get("Common.OK"));
    }

    /// <summary>
    /// Server UpdateVerdict + UpdateKind to a badge. Null is unknown (not checked); a major
    /// update kind is a major update, any other kind a minor one.
    /// </summary>
    private static SWPackageStatus ToUpdateStatus(bool? verdict, UpdateKind updateKind) => verdict switch
    {
        null => SWPackageStatus.NotChecked,            // no evidence - unknown
        false => SWPackageStatus.UpToDate,
        true => updateKind == UpdateKind.Major ? SWPackageStatus.MajorUpdateAvailable
                                               : SWPackageStatus.MinorUpdateAvailable
    };

    /// <summary>Clears a cached update verdict.</summary>
    private static void ForgetUpdateVerdict(this IUpdateSWInstaller app)
    {
        // Null rather than false, so RestoreCachedUpdateVerdict later skips the row instead of
        // showing it as up to date.
        app.UpdateVerdict = null;
        app.UpdateKind = UpdateKind.Unknown;
        app.UpdateSuperseded = false;
        app.IsMinorUpdate = false;
        app.IsMajorUpdate = false;
        app.SWStatus.IsSuperseded = false;    // avoid a stale Superseded badge
        app.SWStatus.ClearUpdateVerdictStale();
    }

    /// <summary>
    /// Restores a persisted server verdict; rows without a stored verdict are left unchanged.
    /// </summary>
    public static void RestoreCachedUpdateVerdict(this IUpdateSWInstaller app)
    {
        // A null verdict means the row was never checked or was cleared, so its current badge
        // stays.
        if (!app.UpdateVerdict.HasValue)
            return;

        var status = ToUpdateStatus(app.UpdateVerdict, app.UpdateKind);
        app.SWStatus.IsSuperseded = app.UpdateSuperseded;
        // IsSuperseded is set first because GetSWStatusText reads it to choose between Superseded
        // and OK for up-to-date rows; any update shows the generic update-available text.
        app.SWStatus.SetUpdate(
            status.ToAppUpdateState(),
            status == SWPackageStatus.UpToDate
                ? app.SWStatus.GetSWStatusText(status) ?? Loc.Get("Common.OK")
                : Loc.Get("Status.UpdateAvailable"));
    }

    /// <summary>
    /// Takes the row's catalog match from an updates check and shows the verdict it carries.
    /// </summary>
    public static void ApplyUpdateMatch(this IUpdateSWInstaller app, SWUpdateCheckResult result)
    {
        // If Matches is missing or lacks this row's key, the installer becomes null, which
        // SetAppUpdate reports as having no definition while clearing the old verdict.
        app.SoftwareInstaller = result.Matches?.GetValueOrDefault(app.AppKey);
        app.SetAppUpdateStatus();
    }

    public static void SetAppUpdateStatus(this IUpdateSWInstaller app)
    {
        // SetAppUpdate runs first, so the verdict flags are current before the remembered ignore
        // and restart state is laid on top.
        var status = SetAppUpdate(app);
        app.ApplyRememberedStatus();
        // An ignored row is unticked and its update detail is cleared, and nothing below runs, so
        // a Current rule that still applies is not rewritten.
        if (app.IsIgnored())
        {
            app.IsChecked = false;
            app.SWStatus.SetUpdate(AppUpdateState.Ignored, Loc.Get("Status.Ignored"));
            app.SWStatus.UpdateStatusText = string.Empty;
            return;
        }

        // Reached only for rows that are not ignored: a Current rule on IgnoreUpdate is turned
        // into a None rule holding the version now offered, and AppSettings is reassigned to
        // itself so its setter runs again.
        if(app.IgnoreUpdate?.IgnoreType == IgnoreVersionType.Current)
        {
            app.IgnoreUpdate.VersionToIgnore = app.SoftwareInstaller?.AppVersionFull;
            app.IgnoreUpdate.IgnoreType = IgnoreVersionType.None;
            app.AppSettings = app.AppSettings;
        }

        if (app.RestartRequired)
        {
            app.IsChecked = false;
            app.SWStatus.SetPendingRestart(true);
            app.SWStatus.StatusText = Loc.Get("Status.RestartRequired");
            return;
        }

        // GetSWStatusText returns null for the update states, hence the fallback to empty text.
        var text = app .SWStatus.GetSWStatusText(status)??string.Empty;

        // Update states show the generic text plus a detail line filled with the display version
        // and the size that ToFileSize formats; other states clear the detail.
        if (status == SWPackageStatus.MajorUpdateAvailable || status == SWPackageStatus.MinorUpdateAvailable)
        {
            text = Loc.Get("Status.UpdateAvailable");
            app.SWStatus.UpdateStatusText = Loc.Get("Status.UpdateDetailFormat",
                app.SoftwareInstaller?.AppDisplayVersion ?? string.Empty,
                app.SoftwareInstaller?.DownloadSize.ToFileSize() ?? string.Empty);
        }
        else
        {
            app.SWStatus.UpdateStatusText = string.Empty;
        }
        if(status == SWPackageStatus.HasServerError)
        {
            text = Loc.Get("Status.ServerError");
        }
        app.SWStatus.SetUpdate(status.ToAppUpdateState(), text);
    }
    /// <summary>
    /// Only CanUpdate decides here; ignore and restart state are not checked.
    /// </summary>
    public static List<IUpdateSWInstaller> GetAppsWithUpdate(this IEnumerable<IUpdateSWInstaller> list) =>
        list.Where(x => x.CanUpdate).ToList();

    /// <summary>
    /// GetMatchCount applies the same filter without the update test, so the difference between the
    /// two counts is the number of matched, non-ignored, non-restart rows with an update.
    /// </summary>
    public static int GetUpToDateCount(this IEnumerable<IUpdateSWInstaller> list) =>
        list.Count(p => p.HasSoftwareInstaller && p.IsIgnored() == false && p.RestartRequired == false && p.IsUpdateAvailable == false);

    public static int GetMatchCount(this IEnumerable<IUpdateSWInstaller> list) =>
     list.Count(p => p.HasSoftwareInstaller && p.IsIgnored() == false && p.RestartRequired == false);

    /// <summary>
    /// Each key is a bool sorted true-first, so earlier keys outrank later ones. The order runs:
    /// queued, non-ignored major updates, then minor ones, up-to-date or error rows, other updates,
    /// restart, submissions without installer errors, then ignored rows. Rows matching no key come
    /// last, and ties keep input order because LINQ ordering is stable.
    /// </summary>
    public static IEnumerable<IUpdateSWInstaller> OrderByStatus(this IEnumerable<IUpdateSWInstaller> list) =>
    list.OrderByDescending(x => x.SWStatus.Status == SWPackageStatus.Queued)
        .ThenByDescending(x => x.IsMajorUpdate && x.SWStatus.Status!=SWPackageStatus.Ignored)
        .ThenByDescending(x => x.IsMinorUpdate && x.SWStatus.Status != SWPackageStatus.Ignored)
        .ThenByDescending(x => x.SWStatus.Status == SWPackageStatus.UpToDate 
        || x.SWStatus.Status == SWPackageStatus.HasServerError)
        .ThenByDescending(x => x.IsUpdateAvailable && x.SWStatus.Status != SWPackageStatus.Ignored)
        .ThenByDescending(x => x.SWStatus.Status == SWPackageStatus.RestartRequired)
        .ThenByDescending(x => x.IsSubmittedByMe && x.HasSoftwareInstallerError == false)
        .ThenByDescending(x => x.IsSubmitted && x.HasSoftwareInstallerError == false)
        .ThenByDescending(x => x.SWStatus.Status == SWPackageStatus.Ignored);

    /// <summary>
    /// The mapping is computed before the loop, so an unmapped status throws even for an empty
    /// list; ignored and restart-pending rows keep their badge.
    /// </summary>
    public static void SetStatus(this IEnumerable<IUpdateSWInstaller> list, SWPackageStatus status)
    {
        var appState = status.ToAppUpdateState();
        foreach (var app in list.Where(x => x.IsIgnored() == false && x.RestartRequired == false))
        {
            app.SWStatus.SetUpdate(appState, app.SWStatus.GetSWStatusText(status) ?? string.Empty);
        }
    }

    /// <summary>
    /// Invalidates every row, ignored or not.
    /// </summary>
    public static void SetStatusNotChecked(this IEnumerable<IUpdateSWInstaller> list)
    {
        foreach (var app in list)
        {
            app.SWStatus.InvalidateUpdateCheck();
        }
    }

    /// <summary>
    /// Maps one to one except that HasServerError becomes DefinitionError; any unlisted status,
    /// such as Queued or RestartRequired, throws ArgumentOutOfRangeException.
    /// </summary>
    private static AppUpdateState ToAppUpdateState(this SWPackageStatus status) => status switch
    {
        SWPackageStatus.NotChecked => AppUpdateState.NotChecked,
        SWPackageStatus.CheckingForUpdate => AppUpdateState.Checking,
        SWPackageStatus.UpToDate => AppUpdateState.UpToDate,
        SWPackageStatus.MajorUpdateAvailable => AppUpdateState.MajorUpdateAvailable,
        SWPackageStatus.MinorUpdateAvailable => AppUpdateState.MinorUpdateAvailable,
        SWPackageStatus.Ignored => AppUpdateState.Ignored,
        SWPackageStatus.NoDefinitionAvailable => AppUpdateState.NoDefinitionAvailable,
        SWPackageStatus.HasServerError => AppUpdateState.DefinitionError,
        SWPackageStatus.IsInstalled => AppUpdateState.IsInstalled,
        SWPackageStatus.Submitted => AppUpdateState.Submitted,
        SWPackageStatus.SubmittedByMe => AppUpdateState.SubmittedByMe,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "The status is not an update state.")
    };
}
