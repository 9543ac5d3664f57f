using System.Reflection;

namespace FENDANIA.Models.Shared;

/// <summary>
/// The program's folders and version. An end-to-end test run names its instance in the
/// QUICKINSTALLER_E2E_INSTANCE environment variable, which gives it folders of its own.
/// </summary>
public static class AppVariables
{
    private const string ProductFolder = "QuickInstaller";

    public static string? EndToEndInstanceName => Environment.GetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE") is { Length: > 0 } name ? name : null;

    private static string FolderName => EndToEndInstanceName is { } instance ? $"{ProductFolder}.{instance}" : ProductFolder;

    /// <summary>The user's local (not roaming) folder: settings, logs, caches, downloads.</summary>
    public static string AppUserLocalStorageFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);

    /// <summary>The user's roaming folder, where older versions kept their files.</summary>
    public static string AppStorageFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);

    public static string AppTempFolder => Path.Combine(Path.GetTempPath(), FolderName);

    /// <summary>The app's own folder in <see cref="AppTempFolder"/>.</summary>
    public static string GetAppTempFolder(this string appName) => Path.Combine(AppTempFolder, appName.ReplaceIllegalFileNameChars('_'));

    /// <summary>The program's four-part version.</summary>
    public static string AppVersion => ProgramVersion.ToString();

    /// <summary>The version as shown: major.minor.build.</summary>
    public static string AppDisplayVersion => ProgramVersion.ToString(3);

    private static Version ProgramVersion => (Assembly.GetEntryAssembly() ?? typeof(AppVariables).Assembly).GetName().Version is { } version
        ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0))
        : new Version(0, 0, 0, 0);
}
