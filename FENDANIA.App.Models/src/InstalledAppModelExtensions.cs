/*
 * Updates an installed-app model in place. SetNewExecutable checks that a proposed executable lies
 * inside the install folder and exists, and only then writes the location, executable link,
 * missing values and icon. The variable expansion overloads rewrite the installer's five option
 * strings by replacing known tokens with system folders and the app's own values.
 */
using System.Globalization;
using System.IO;

using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

/// <summary>
/// Extension methods for <see cref="IInstalledAppModel"/>.
/// </summary>
public static class InstalledAppModelExtensions
{
    /// <summary>
    /// Sets the new executable path, install location and initial values of app properties.
    /// </summary>
    public static bool SetNewExecutable(this IInstalledAppModel app, string installLocation, string execFileName)
    {
        // Blank input returns false and leaves the app untouched.
        if (string.IsNullOrWhiteSpace(installLocation) || string.IsNullOrWhiteSpace(execFileName))
        {
            return false;
        }

        // Both paths are made absolute so that ".." segments are resolved before the containment
        // check; "C:\Apps\Foo" with "..\Bar\x.exe" becomes "C:\Apps\Bar\x.exe".
        var normalizedInstallLocation = Path.GetFullPath(installLocation);
        var newExecFilePath = Path.GetFullPath(Path.Combine(normalizedInstallLocation, execFileName));

        // The app is changed only after both checks pass, so a false result leaves it as it was.
        if (!AppPathCandidateSelector.IsDescendantOrSelf(normalizedInstallLocation, newExecFilePath)
            || !FileHelper.FileExists(newExecFilePath, false, "File doesn't exist."))
        {
            return false;
        }

        app.InstallLocation = normalizedInstallLocation;
        app.SetExecutableAssociation(newExecFilePath, ExecutableAssociationConfidence.Trusted, Path.GetDirectoryName(newExecFilePath));
        // SetMissingValues and the icon refresh run after the new location and executable are set,
        // so they see the new values.
        app.SetMissingValues();
        ((IUpdateSWInstaller)app).SetAppIcon(false);

        return true;
    }

    /// <summary>
    /// The user temp path is read once, when the type is first used.
    /// </summary>
    private static readonly string Temp = WinPathHelper.UserTemp;

    /// <summary>
    /// Expands variables in a string.
    /// </summary>
    public static string ExpandInstallOptionsVariables(this IInstalledAppModel app, string stringWithVariables, string localFolder, CultureInfo? language)
    {
        try
        {
            // Both values are null when the app has no installer or no name, and Replace with a
            // null value removes that token.
            var installerFile = app.SoftwareInstaller?.GetDownloadFileName(localFolder);
            var appTempFolder = app.AppName?.GetAppTempFolder();

            if (stringWithVariables == null)
                stringWithVariables = string.Empty;

            // System folders and the installer file name are replaced first and expanded; then
            // app-specific tokens are replaced and expanded again, so variables inside app values
            // are also resolved.
            var result = stringWithVariables.Replace(SWVariables.TEMP, Temp)
                            .Replace(SWVariables.PROGFILES, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                            .Replace(SWVariables.PROGFILESX86, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
                            .Replace(SWVariables.INSTFILE, installerFile)
                            .ExpandVariables(language, (InstallPlatformType)app.Platform)
                            .Replace(SWVariables.INSTALLERFILE, app.SoftwareInstaller?.InstallerFile)
                            .Replace(SWVariables.INSTALLDIR, app.InstallLocation)
                            .Replace(SWVariables.PARENTINSTDIR, string.IsNullOrEmpty(app.InstallLocation) ? string.Empty : Path.GetDirectoryName(app.InstallLocation))
                            .Replace(SWVariables.APPNAME, app.AppName)
                            .Replace(SWVariables.APPTEMP, appTempFolder)
                            .ExpandVariables(language, (InstallPlatformType)app.Platform);

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including one from a Replace call, comes back as CoreException with the
            // original as the inner exception.
            throw new CoreException("Error expanding Installer Options variables: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Expands variables in the installer options.
    /// </summary>
    public static void ExpandInstallOptionsVariables(this IInstalledAppModel app, string localFolder)
    {
        if (app.SoftwareInstaller == null)
        {
            throw new InvalidOperationException("The installed app does not have software installer data.");
        }

        var installOptions = app.SoftwareInstaller.InstallOptions;
        // A language of zero or less passes a null culture to the expansion.
        var language = app.Language > 0 ? app.Language.GetCultureInfo() : null;

        // These five option strings are replaced in place; other options are left as they are.
        installOptions.ExtractToFolder = ExpandInstallOptionsVariables(app, installOptions.ExtractToFolder, localFolder, language);
        installOptions.InstFile = ExpandInstallOptionsVariables(app, installOptions.InstFile, localFolder, language);
        installOptions.PreInstArgs = ExpandInstallOptionsVariables(app, installOptions.PreInstArgs, localFolder, language);
        installOptions.SilentSwitch = ExpandInstallOptionsVariables(app, installOptions.SilentSwitch, localFolder, language);
        installOptions.SilentUninstallSwitch = ExpandInstallOptionsVariables(app, installOptions.SilentUninstallSwitch, localFolder, language);
    }
}
