/*
 * Extension methods that fill in and compare local app records: they map architectures to
 * PlatformType, find a matching app in a list, and derive install date, language, publisher,
 * comments, platform, display name and version from the record and its executable's version info.
 * GetMatch backs ContainsApp and the IInstalledApp overload. The Set methods change the app in
 * place and wrap failures in CoreException, while GetPlatformType logs the error and returns
 * Undefined instead.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.InstalledApps.Models;
using Microsoft.Extensions.Logging;
using WindowsArchitecture = ZalnoRia.Core.Windows.ObservedArchitecture;

namespace ZalnoRia.InstalledApps;

public static class LocalAppExtensions
{
    /// <summary>Executable file names whose file description is used as app name instead of the product name.</summary>
    public static List<string> FileDescriptionAsNameExecs { get; } = ["DSAUninstaller"];
    /// <summary>
    /// The binary info is classified first and the resulting architecture is mapped by the switch
    /// below.
    /// </summary>
    public static PlatformType ToPlatformType(this BinaryPlatformInfo platformInfo) =>
        Core.Windows.InstalledArchitectureClassifier.FromBinary(platformInfo).ToPlatformType();

    /// <summary>
    /// Any architecture not listed maps to Undefined.
    /// </summary>
    public static PlatformType ToPlatformType(this WindowsArchitecture architecture) => architecture switch
    {
        WindowsArchitecture.X86 => PlatformType.x86,
        WindowsArchitecture.X64 => PlatformType.x64,
        WindowsArchitecture.Arm32 => PlatformType.Arm32,
        WindowsArchitecture.Arm64 => PlatformType.Arm64,
        WindowsArchitecture.AnyCpu => PlatformType.AnyCpu,
        WindowsArchitecture.Itanium => PlatformType.Itanium,
        _ => PlatformType.Undefined
    };
    /// <summary>
    /// No match gives false; the ArgumentException that GetMatch throws for several matches gives
    /// true.
    /// </summary>
    public static bool ContainsApp(this IList<ILocalApp> appList, ILocalApp appToCheck)
    {
        try
        {
            return appList.GetMatch(appToCheck, null) is not null;
        }
        catch (ArgumentException)
        {
            // More than one match still means the app is in the list.
            return true;
        }
    }
    /// <summary>
    /// Candidates must agree on portability, user scope, platform, language and the case-sensitive
    /// AppName, and are sorted newest DisplayVersionFull first. notSelf removes likeApp only when
    /// it is that first entry, compared by reference.
    /// </summary>
    public static ILocalApp? GetMatch(this IList<ILocalApp> list, ILocalApp likeApp, string? displayVersion, bool notSelf = false)
    {
        List<ILocalApp> apps = list.Where(x => x.IsPortable == likeApp.IsPortable && x.IsCurrentUser == likeApp.IsCurrentUser && (x.AppName?.Equals(likeApp.AppName, StringComparison.Ordinal) == true) && x.Platform == likeApp.Platform && x.Language == likeApp.Language).OrderByDescending(x => x.DisplayVersionFull).ToList();
        var singleApp = apps.FirstOrDefault();
        if (singleApp is not null && notSelf && singleApp == likeApp)
        {
            apps.Remove(singleApp);
        }
        // The version filter runs only when several candidates remain. Example: entries at 2.0 and
        // 1.0 with displayVersion "2.0" leave just the 2.0 entry, and a version matching neither
        // leaves none, so null is returned. A lone candidate is returned even if its version
        // differs.
        if (apps.Count > 1 && !string.IsNullOrEmpty(displayVersion))
        {
            apps = apps.Where(x => x.DisplayVersionFull == displayVersion.ToVersion(true)).ToList();
        }
        ILocalApp? app;
        try
        {
            // SingleOrDefault throws when more than one candidate is left; it is rethrown as
            // ArgumentException, which ContainsApp relies on.
            app = apps.SingleOrDefault();
        }
        catch (Exception e)
        {
            throw new ArgumentException("Got more than 1 result when trying to match installed app.", nameof(likeApp), e);
        }
        return app;
    }

    public static void SetInstallDate(this ILocalApp app, bool directoryFirst = true)
    {
        try
        {
            // An existing install date is never overwritten. directoryFirst decides whether the
            // install folder's date or the executable's date is tried first, and if neither gives
            // a date the value stays null.
            if (!app.InstallDateTime.HasValue)
            {
                new Core.RetryOperation(10, 500).RetryAction(() =>
                {
                    var fileDate = directoryFirst ? app.InstallLocation?.GetDirectoryDate(false) ?? app.InstallExecutable?.GetFileDate(false) : app.InstallExecutable?.GetFileDate(false) ?? app.InstallLocation?.GetDirectoryDate(false);
                    if (fileDate.HasValue)
                    {
                        app.InstallDateTime = fileDate.Value;
                    }
                });
            }
        }
        catch (Exception e)
        {
            throw new Core.CoreException("Error in GetInstallDateForced: " + e.Message, e);
        }
    }
    public static void SetLanguage(this ILocalApp app)
    {
        try
        {
            // The language from version info is set only while Language is still 0, and the
            // DisplayName scan below can still replace it.
            if (app.ExecutableVersionInfo is not null)
            {
                if (app.Language == 0)
                {
                    app.Language = app.ExecutableVersionInfo.Language.GetLCIDFromName();
                }
            }
            // Each hyphen in DisplayName is tried. The text starts two characters before the
            // hyphen and is cut at the first ')' or space. Example: in "App (en-US)" the hyphen is
            // at 7, the substring from 5 is "en-US)", and it is cut to "en-US", which has no
            // digits and 5 characters, so a culture lookup follows. Later hyphens override earlier
            // results.
            int pos = 0;
            do
            {
                pos = app.DisplayName.IndexOfX("-", pos + 1);
                if (pos > 2)
                {
                    try
                    {
                        string l = app.DisplayName.Substring(pos - 2).Trim();
                        int newPos = l.IndexOfAny([')', ' ']);
                        if (newPos != -1)
                        {
                            l = l.Substring(0, newPos);
                        }
                        if (!l.ContainsNumeric() && l.Length <= 8 && l.Length >= 2)
                        {
                            var culture = l.GetCultureInfo();
                            if (culture is not null)
                            {
                                app.Language = culture.LCID;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Core.CoreException("Error SetLanguage() from DisplayName: " + app.DisplayName, e);
                    }
                }
            }
            while (pos != -1);
            // Fallback: the cleaned name is split into words and scanned from the end. Words of 2
            // to 5 characters are tried as culture names, and the first that resolves sets
            // Language.
            if (app.Language == 0)
            {
                var NewName = app.DisplayName ?? string.Empty;
                NewName = NewName.RemoveX(Core.AppNameVersionExtensions.AppNameExcludeList);
                NewName = app.DisplayName.CleanAppName() ?? string.Empty;
                var WordList = NewName.Split([' ', ',', '(', ')'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse().ToList();
                foreach (var Word in WordList)
                {
                    if (Word.Length is < 2 or > 5)
                    {
                        continue;
                    }
                    try
                    {
                        var Culture = Word.GetCultureInfo();
                        if (Culture is null)
                        {
                            continue;
                        }
                        app.Language = Culture.LCID;
                        break;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        throw;
                    }
                }
            }
        }
        catch (Exception e)
        {
            throw new Core.CoreException("Error in SetLanguage: " + e.Message, e);
        }
    }
    public static void SetFileVersionInfo(this ILocalApp app)
    {
        try
        {
            if (app.ExecutableVersionInfo is null)
            {
                return;
            }
            // Only empty fields are filled; the company name is cleaned as an app name, while
            // comments are copied as they are.
            if (app.Publisher.IsEmpty() && !app.ExecutableVersionInfo.CompanyName.IsEmpty())
            {
                app.Publisher = app.ExecutableVersionInfo.CompanyName.CleanAppName();
            }
            if (app.Comments.IsEmpty() && !app.ExecutableVersionInfo.Comments.IsEmpty())
            {
                app.Comments = app.ExecutableVersionInfo.Comments;
            }
        }
        catch (Exception e)
        {
            throw new Core.CoreException("Error in SetFileVersionInfo: " + e.Message, e);
        }
    }
    public static PlatformType GetPlatformType(this ILocalApp app, ILogger logger, CpuArch? host = null)
    {
        PlatformType result;
        try
        {
            // A host not passed in is read from the current architecture snapshot. On Arm64 the
            // classifier decides from the executable and display name, and an x86 host always
            // yields x86.
            host ??= Core.Windows.WindowsArchitectureCapabilities.Current.Snapshot.Host;
            if (host == CpuArch.Arm64)
            {
                return Core.Windows.InstalledArchitectureClassifier.Classify(new Core.Windows.InstalledArchitectureEvidence(
                    null,
                    app.InstallExecutable,
                    app.DisplayName)).ToPlatformType();
            }

            PlatformType defaultPlatform = PlatformType.Undefined;
            if (host == CpuArch.X86)
            {
                return PlatformType.x86;
            }
            // The body is retried on IOException. Name hints come first and 64-bit hints are
            // checked before 32-bit ones, so a name containing both "x64" and "x86" gives x64.
            // Then the executable header is read, and a missing file or an unclassified binary
            // yields Undefined.
            result = new Core.RetryOperation(typeof(IOException), 10, 500).RetryFunc(() =>
            {
                // Check the (maybe) chosen platform first via the name
                if (app.DisplayName.ContainsX("x64") || app.DisplayName.ContainsX("64-bit") || app.DisplayName.ContainsX("64 bit"))
                {
                    return PlatformType.x64;
                }
                if (app.DisplayName.ContainsX("x86") || app.DisplayName.ContainsX("32-bit") || app.DisplayName.ContainsX("32 bit"))
                {
                    return PlatformType.x86;
                }

                var file = app.InstallExecutable;
                if (!file.FileExists(false, "File doesn't exist."))
                {
                    return defaultPlatform;
                }
                var p = BinaryPlatformDetector.GetPlatformInfo(file).ToPlatformType();
                if (p == PlatformType.Undefined)
                {
                    p = defaultPlatform;
                }
                return p;
            });
        }
        catch (Exception ex)
        {
            // Any failure, including one from the Arm64 path, is logged and reported as Undefined
            // rather than thrown.
            logger.LogError(ex, "Error in GetPlatformType for app: {AppName}", app.AppName);
            result = PlatformType.Undefined;
        }
        return result;
    }
    public static void SetDisplayNameAndVersionFromExecutable(this ILocalApp app, bool useProductVersion)
    {
        if (app.ExecutableVersionInfo is null)
        {
            return;
        }
        // The product version is used only for portable apps when requested; otherwise the file
        // version is used.
        app.DisplayVersion = app.ExecutableVersionInfo.GetFileVersion(app.IsPortable ? useProductVersion : false)?.ToString();
        string? name = app.ExecutableVersionInfo.ProductName?.Trim().CleanAppName() ?? string.Empty;
        // Product names starting with "Microsoft Windows" are rejected. Unless the internal name
        // is SetupPrep.exe, DisplayName is cleared and the method returns with DisplayVersion
        // already set; for SetupPrep.exe the file description is used instead.
        if (name.StartsWithX("Microsoft Windows"))
        {
            name = null;
            if (app.ExecutableVersionInfo.InternalName?.Equals("SetupPrep.exe", StringComparison.OrdinalIgnoreCase) != true)
            {
                app.DisplayName = null;
                return;
            }
        }
        string fileName = app.InstallExecutable.GetFileName(true);
        // The file description also replaces the product name for executables listed in
        // FileDescriptionAsNameExecs.
        if (string.IsNullOrEmpty(name) || FileDescriptionAsNameExecs.ContainsX(fileName))
        {
            name = app.ExecutableVersionInfo.FileDescription?.Trim().CleanAppName() ?? string.Empty;
        }
        // When neither source gives a name, the executable's file name is used, and DisplayName is
        // later replaced by the AppName extracted from it.
        bool emptyName = string.IsNullOrEmpty(name);
        if (emptyName)
        {
            name = fileName;
        }
        app.DisplayName = name;
        app.AppName = app.DisplayName.ExtractAppNameAndVersion(app.DisplayVersion, out string? extractedVersion, true);
        // A version extracted from the name fills DisplayVersion only when the version info gave
        // none.
        if (string.IsNullOrWhiteSpace(app.DisplayVersion))
        {
            app.DisplayVersion = extractedVersion;
        }
        if (emptyName)
        {
            app.DisplayName = app.AppName;
        }
    }
}
