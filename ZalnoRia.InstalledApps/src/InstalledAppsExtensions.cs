/*
 * Extension methods over installed-app records that filter lists, decide which actions (uninstall,
 * modify, repair) an app supports, choose a replacement record from a set of candidates, and build
 * the executable and arguments for running one of those actions. GetUninstallExecInfo gets modify
 * and repair commands from GetMaintenanceCommand and splits the chosen command into a file path
 * and arguments. For silent uninstalls it then rewrites those arguments, using the private helpers
 * to parse registered arguments and to resolve a bare msiexec.exe to the system directory.
 * SelectReplacementApp narrows candidates by identity fields and then by version, and returns a
 * Matched, NotFound or Ambiguous selection.
 */
using ZalnoRia.Core;
using ZalnoRia.InstalledApps.Models;
using Microsoft.Extensions.Logging;
using System.Collections;

namespace ZalnoRia.InstalledApps;
public static class InstalledAppsExtensions
{
    /// <summary>
    /// Standard apps are those that are not system components, not updates and have no parent.
    /// </summary>
    public static IEnumerable<IInstalledApp> FilterByStandards(this IEnumerable<IInstalledApp> apps) => apps.Where(x => x.IsSystemComponent == false && x.IsUpdate == false && x.HasParent == false);
    public static IEnumerable<IInstalledApp> FilterBySystemComponents(this IEnumerable<IInstalledApp> apps) => apps.Where(x => x.IsSystemComponent == true);
    public static IEnumerable<IInstalledApp> FilterByUpdates(this IEnumerable<IInstalledApp> apps) => apps.Where(x => x.IsUpdate == true);
    public static bool CanBeUninstalled(this IInstalledApp app)
    {
        // A NoRemove value of 1 blocks uninstalling whatever the package type or registered
        // commands.
        if (app.NoRemove == 1)
        {
            return false;
        }
        // MSIX packages need no uninstall string, and only packages whose origin is System are
        // refused.
        if (app.IsMsix)
        {
            return app.MsixOrigin != MsixOrigin.System;
        }
        // Other entries qualify when either an interactive or a quiet uninstall command is
        // registered.
        return !string.IsNullOrEmpty(app.UninstallString) || !string.IsNullOrEmpty(app.QuietUninstallString);
    }
    public static bool CanSilentUninstall(this IInstalledApp app)
    {
        // MSIX and Windows Installer entries count as silently removable even when no quiet
        // uninstall string is registered.
        return app.IsMsix || app.IsWindowsInstaller || !string.IsNullOrEmpty(app.QuietUninstallString);
    }
    public static bool CanModify(this IInstalledApp app)
    {
        return !app.IsMsix && app.NoModify != 1 && !string.IsNullOrWhiteSpace(app.GetMaintenanceCommand(UninstallMode.Modify));
    }
    public static bool CanRepair(this IInstalledApp app)
    {
        return !app.IsMsix && app.NoRepair != 1 && !string.IsNullOrWhiteSpace(app.GetMaintenanceCommand(UninstallMode.Repair));
    }
    public static bool CanRemove(this IInstalledApp app) => app.CanBeUninstalled();
    /// <summary>
    /// Modify and Repair are the only modes that produce a command; any other mode returns null.
    /// The repair path is used for Repair and the modify path otherwise, and the installer GUID is
    /// passed only when it was taken from the registry key name.
    /// </summary>
    public static string? GetMaintenanceCommand(this IInstalledApp app, UninstallMode mode)
    {
        bool isMaintenanceCommand = mode is UninstallMode.Modify or UninstallMode.Repair;

        return isMaintenanceCommand
            ? Core.Common.InstallPackage.WindowsInstallerMaintenanceCommand.GetCommand(
                mode == UninstallMode.Repair ? app.RepairPath : app.ModifyPath,
                app.WindowsInstaller,
                app.InstallerGuidFromKeyName ? app.InstallerGuid : null,
                repairCommand: mode == UninstallMode.Repair)
            : null;
    }
    /// <summary>
    /// Delegates to the ILocalApp overload, which throws ArgumentException when several apps match;
    /// a match that is not an IInstalledApp comes back as null.
    /// </summary>
    public static IInstalledApp? GetMatch(this IList<IInstalledApp> list, IInstalledApp likeApp, string? displayVersion) => list.Cast<ILocalApp>().ToList().GetMatch(likeApp, displayVersion) as IInstalledApp;
    public static InstalledAppReplacementSelection SelectReplacementApp(this IEnumerable<IInstalledApp> candidates, IInstalledApp sourceApp, string? preferredVersion)
    {
        // User scope comes from an HKEY_CURRENT_USER prefix on the registry key when a key is set;
        // the IsCurrentUser flag decides only when the key string is blank.
        bool sourceIsCurrentUser = sourceApp.RegKeyString?.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase) == true ||
            (string.IsNullOrWhiteSpace(sourceApp.RegKeyString) && sourceApp.IsCurrentUser);
        // The name is compared ignoring case, and HasMatchingStrongIdentity also requires a
        // matching package family or publisher.
        List<IInstalledApp> matches = candidates.Where(candidate =>
            candidate.IsPortable == sourceApp.IsPortable &&
            candidate.IsCurrentUser == sourceIsCurrentUser &&
            candidate.IsMsix == sourceApp.IsMsix &&
            candidate.AppName?.Equals(sourceApp.AppName, StringComparison.OrdinalIgnoreCase) == true &&
            candidate.Platform == sourceApp.Platform &&
            candidate.Language == sourceApp.Language &&
            HasMatchingStrongIdentity(candidate, sourceApp)).ToList();
        if (matches.Count == 0)
        {
            return new InstalledAppReplacementSelection(InstalledAppReplacementDisposition.NotFound, null, matches);
        }

        if (matches.Count == 1)
        {
            return new InstalledAppReplacementSelection(InstalledAppReplacementDisposition.Matched, matches[0], matches);
        }

        // Version tie-break: the preferred version is tried first, then the source's own
        // DisplayVersion, with blanks dropped and case-insensitive duplicates merged. Example:
        // matches at 1.0, 2.0 and 2.0 with preferredVersion 1.0 return the single 1.0 entry; with
        // preferredVersion 2.0 the loop stops on the tie.
        foreach (string version in new[] { preferredVersion, sourceApp.DisplayVersion }.
            Where(version => !string.IsNullOrWhiteSpace(version)).
            Distinct(StringComparer.OrdinalIgnoreCase))
        {
            List<IInstalledApp> versionMatches = matches.Where(candidate =>
                candidate.DisplayVersion?.Equals(version, StringComparison.OrdinalIgnoreCase) == true).ToList();
            if (versionMatches.Count == 1)
            {
                return new InstalledAppReplacementSelection(InstalledAppReplacementDisposition.Matched, versionMatches[0], matches);
            }

            // Two or more candidates at one version end the search, so the next version is not
            // tried and the result is Ambiguous.
            if (versionMatches.Count > 1)
            {
                break;
            }
        }

        // Reached when no version picked out exactly one candidate; all matches are still
        // returned.
        return new InstalledAppReplacementSelection(InstalledAppReplacementDisposition.Ambiguous, null, matches);
    }
    private static bool HasMatchingStrongIdentity(IInstalledApp candidate, IInstalledApp sourceApp)
    {
        // For an MSIX source that has a package family name, that name alone decides identity and
        // the publisher is ignored.
        if (sourceApp.IsMsix && !string.IsNullOrWhiteSpace(sourceApp.PackageFamilyName))
        {
            return candidate.PackageFamilyName?.Equals(sourceApp.PackageFamilyName, StringComparison.OrdinalIgnoreCase) == true;
        }

        // A source without a publisher accepts any candidate publisher; otherwise publishers must
        // be equal ignoring case.
        return string.IsNullOrWhiteSpace(sourceApp.Publisher) || candidate.Publisher?.Equals(sourceApp.Publisher, StringComparison.OrdinalIgnoreCase) == true;
    }
    public static List<IInstalledApp> ExcludeAlreadyPresentByRegKey(this IEnumerable<IInstalledApp> candidates, IEnumerable<IInstalledApp>? currentApps)
    {
        // Candidates are materialised once, so a lazy sequence is not enumerated twice below.
        ICollection<IInstalledApp> list = candidates as ICollection<IInstalledApp> ?? candidates.ToList();
        HashSet<string> present = new(StringComparer.OrdinalIgnoreCase);
        if (currentApps is not null)
        {
            foreach (IInstalledApp app in currentApps)
            {
                if (!string.IsNullOrEmpty(app.RegKeyString))
                {
                    present.Add(app.RegKeyString);
                }
            }
        }
        // Candidates without a registry key are always kept; when no current keys were collected,
        // a copy of every candidate is returned.
        return present.Count == 0
            ? list.ToList()
            : list.Where(c => string.IsNullOrEmpty(c.RegKeyString) || !present.Contains(c.RegKeyString)).ToList();
    }
    /// <summary>
    /// Returns the executable path and sets arguments and isSilent. A registered quiet string
    /// replaces the uninstall command only if silent is requested and no silentUninstallSwitch is
    /// given, because a given switch is applied to the regular command further down.
    /// </summary>
    public static string? GetUninstallExecInfo(this IInstalledApp app, UninstallMode mode, bool silent, string? silentUninstallSwitch, bool replaceRegisteredArguments, out string? arguments, out bool isSilent)
    {
        arguments = null;
        isSilent = false;
        bool silentConfigured = false;
        string? UninstallCommand = app.UninstallString;
        switch (mode)
        {
            case UninstallMode.Uninstall:
                UninstallCommand = app.UninstallString;
                if (silent && !string.IsNullOrWhiteSpace(app.QuietUninstallString) && string.IsNullOrWhiteSpace(silentUninstallSwitch))
                {
                    UninstallCommand = app.QuietUninstallString;
                    silentConfigured = true;
                }
                break;
            case UninstallMode.Modify:
                UninstallCommand = app.NoModify == 1 ? null : app.GetMaintenanceCommand(mode);
                break;
            case UninstallMode.Repair:
                UninstallCommand = app.NoRepair == 1 ? null : app.GetMaintenanceCommand(mode);
                break;
        }
        // When no command resolves, Uninstall returns the raw UninstallString unsplit with
        // arguments left null, while Modify and Repair return an empty string.
        if (string.IsNullOrEmpty(UninstallCommand))
        {
            return mode == UninstallMode.Uninstall ? app.UninstallString : string.Empty;
        }
        // The returned file path is used below as the executable, and the remaining command text
        // comes back in arguments.
        string? result = UninstallCommand!.GetFilePath(out arguments, false);

        if (app.IsWindowsInstaller && mode == UninstallMode.Uninstall)
        {
            // An install verb is turned into the uninstall verb while the product code and the
            // rest are kept, so "/i{GUID} /qb" becomes "/X{GUID} /qb".
            if (arguments.StartsWithX("/i{"))
            {
                arguments = string.Concat("/X", arguments.AsSpan(2));
            }
        }

        if (silent && mode == UninstallMode.Uninstall)
        {
            if (!string.IsNullOrWhiteSpace(silentUninstallSwitch))
            {
                // With replaceRegisteredArguments and a system msiexec /X command, the first
                // parsed token such as "/X{GUID}" is kept and the rest discarded, giving "/X{GUID}
                // <switch>". Otherwise the switch either replaces the arguments or is appended to
                // them through Compose.
                if (replaceRegisteredArguments &&
                    TryGetSystemWindowsInstallerProductVerb(result, arguments, out string productVerb))
                {
                    arguments = $"{productVerb} {silentUninstallSwitch}";
                }
                else
                {
                    arguments = replaceRegisteredArguments
                        ? silentUninstallSwitch
                        : Core.WindowsCommandLineArguments.Compose(arguments, silentUninstallSwitch);
                }
                isSilent = true;
            }
            else if (silentConfigured)
            {
                isSilent = true;
            }
            else if (arguments.StartsWithX("/X{") &&
                TryParseRegisteredArguments(arguments, out var registeredArguments) &&
                Core.Common.InstallPackage.WindowsInstallerQuietUninstall.TryApply(
                    ResolveSystemWindowsInstaller(result),
                    registeredArguments,
                    out var adjustedArguments))
            {
                var appendedArguments = adjustedArguments.Skip(registeredArguments.Count).ToArray();
                if (appendedArguments.Length > 0)
                {
                    arguments += " " + Core.WindowsCommandLineArguments.Serialize(appendedArguments);
                }
                isSilent = true;
            }
        }
        return result;
    }

    /// <summary>
    /// Only a FormatException is turned into false with an empty list; other exceptions propagate.
    /// </summary>
    private static bool TryParseRegisteredArguments(string arguments, out IReadOnlyList<string> parsed)
    {
        try
        {
            parsed = Core.WindowsCommandLineArguments.Parse(arguments);
            return true;
        }
        catch (FormatException)
        {
            parsed = [];
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when the arguments start with "/X{", the executable resolves to msiexec.exe in
    /// the system directory and the arguments parse into at least one token, which becomes the
    /// product verb.
    /// </summary>
    private static bool TryGetSystemWindowsInstallerProductVerb(string uninstFilename, string? arguments, out string productVerb)
    {
        productVerb = string.Empty;
        if (!arguments.StartsWithX("/X{") ||
            !string.Equals(
                ResolveSystemWindowsInstaller(uninstFilename),
                Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                StringComparison.OrdinalIgnoreCase) ||
            !TryParseRegisteredArguments(arguments, out var registeredArguments) ||
            registeredArguments.Count == 0)
        {
            return false;
        }

        productVerb = registeredArguments[0];
        return true;
    }

    /// <summary>
    /// Only a bare "msiexec.exe" is expanded to the system directory; any other value, including a
    /// different path to msiexec, is returned unchanged.
    /// </summary>
    private static string ResolveSystemWindowsInstaller(string uninstFilename) =>
        uninstFilename.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Environment.SystemDirectory, "msiexec.exe")
            : uninstFilename;
}
