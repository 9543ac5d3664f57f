/*
 * Finds portable applications by scanning folders for .exe files and turning each file into a
 * PortableApp. GetPortableApps merges the default and configured exclusion lists. It scans either
 * IncludeList or, when scanAllSystem is set, the top-level folders of every ready drive, then
 * removes duplicates, sorts and converts the found files. Both scan methods filter files through
 * CanAddFile during the search. GetPortableApp then drops blacklisted names, apps with no display
 * name and, when SkipUnknownPlatform is set, apps with an undefined platform.
 */
using System.Diagnostics;

using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.InstalledApps.Models;

using Microsoft.Extensions.Logging;

namespace ZalnoRia.InstalledApps.Services;
public class PortableAppsRepository : IPortableAppsRepository
{
    private readonly ILogger<PortableAppsRepository> _logger;

    /// <summary>
    /// The Windows directory entry ends in * so it is a pattern rather than a plain path. Distinct
    /// drops repeats when two of the helper paths resolve to the same folder.
    /// </summary>
    public static readonly List<string> DefaultExcludedList = new List<string> { WinPathHelper.ProgramFiles, WinPathHelper.ProgramFilesX86, $"{WinPathHelper.WindowsDirectory}*", WinPathHelper.MyDocuments, WinPathHelper.CommonDocuments }.Distinct().ToList();
    public static readonly List<string> DefaultIncludedList = [WinPathHelper.DownloadsDirectory];

    /// <summary>
    /// Directories to exclude in addition to <see cref="DefaultExcludedList"/>
    /// </summary>
    public List<string> ExcludedList { get; set; } = new(0);

    /// <summary>
    /// Directories to include
    /// </summary>
    public List<string> IncludeList { get; set; } = [.. DefaultIncludedList];

    /// <summary>
    /// Checked through AppNameBlacklist against each app's AppName in GetPortableApp.
    /// </summary>
    public List<string> BlackListAppNames { get; set; } = new(0);

    public PortableAppsRepository(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<PortableAppsRepository>();
    }

    public bool SkipUnknownPlatform { get; set; } = true;

    public void ResetIncludedList()
    {
        // The collection expression builds a new list, so later edits to IncludeList never alter
        // DefaultIncludedList.
        IncludeList = [.. DefaultIncludedList];
    }

    public List<PortableApp> GetPortableApps(bool scanAllSystem, CancellationToken ct)
    {
        // Works on a copy so that the per-scan additions below never change the static defaults.
        List<string> excludeList = DefaultExcludedList.ToList();
        if (ExcludedList.Count != 0)
        {
            excludeList.AddRange(ExcludedList);
        }
        excludeList = [.. excludeList.Distinct()];

        List<string> includeList = IncludeList.ToList();

        if (scanAllSystem)  // include all Windows drives
        {
            // A full-system scan replaces the configured include folders entirely.
            includeList.Clear();
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)  // iterate through all Windows drives
            {
                // Drive roots are matched against the configured ExcludedList through
                // ContainsPatterns. The merged list built above is not used for this test.
                if (!drive.IsReady || ExcludedList.ContainsPatterns(drive.Name))
                    continue;

                try
                {
                    // Only a drive's top-level folders are added, and each one is searched
                    // separately below. Only an IOException skips the drive; any other exception
                    // from GetDirectories leaves the method.
                    includeList.AddRange(Directory.GetDirectories(drive.Name));  // add all root folders
                }
                catch (IOException ex)
                {
                    Trace.WriteLine(ex);
                    continue;
                }
            }
        }
        includeList = [.. includeList.Distinct()];

        List<string> exeFiles = new(2000);

        using (new StopClock("Get Exe files"))
        {
            foreach (string folder in includeList)
            {
                List<string> filesFound = folder.SearchDirectory("*.exe", excludeList, CanAddFile, ct);

                exeFiles.AddRange(filesFound);
                // Each scanned folder is passed as excluded to the searches of the folders that
                // follow it.
                excludeList.Add(folder);
            }
        }

        // Distinct is case-sensitive, so two paths that differ only in case both remain.
        exeFiles = [.. exeFiles.Distinct().OrderBy(x => x)];

        List<PortableApp> portableApps = [];

        using (new StopClock("Add exe files as portable apps"))
        {
            foreach (string exeFile in exeFiles)
            {
                // Cancellation is checked once per file before that file is inspected.
                ct.ThrowIfCancellationRequested();

                // verifyCanAdd is false because SearchDirectory has already applied CanAddFile to
                // every file.
                PortableApp portableApp = GetPortableApp(exeFile, false);
                if (portableApp is not null)
                    portableApps.Add(portableApp);
            }
        }
        return portableApps;
    }

    /// <summary>
    /// Fetches a list of <see cref="PortableApp"/> from the specified directory
    /// </summary>
    /// <param name="folderPath">The directory to search</param>
    /// <returns>A <see cref="List{PortableApp}"/> collection</returns>
    public List<PortableApp> GetPortableAppsFromFolder(string folderPath, bool verifyCanAdd = true, CancellationToken ct = default)
    {
        // Same merged exclusion as GetPortableApps, but built in one step.
        List<string> excludeList = [.. DefaultExcludedList.Concat(ExcludedList).Distinct()];
        List<string> exeFiles = folderPath.SearchDirectory("*.exe", excludeList, CanAddFile, ct);

        exeFiles = [.. exeFiles.Distinct().OrderBy(x => x)];

        List<PortableApp> portableApps = [];
        foreach (string exeFile in exeFiles)
        {
            ct.ThrowIfCancellationRequested();

            PortableApp portableApp = GetPortableApp(exeFile, verifyCanAdd);
            if (portableApp is not null)
                portableApps.Add(portableApp);
        }
        return portableApps;
    }

    public PortableApp GetPortableApp(string executablePath, bool verifyCanAdd)
    {
        // Callers that pass false must already have filtered the path through CanAddFile.
        if (verifyCanAdd && !CanAddFile(executablePath))
        {
            Trace.WriteLine("Cannot add portable app: " + executablePath);
            return null;
        }

        PortableApp portableApp = new(executablePath);
        portableApp.SetLanguage();
        // Platform detection reads the executable and reports problems through this repository's
        // logger.
        portableApp.SetPlatform(_logger);

        // Runs after construction because AppName is only known once the PortableApp exists.
        if (AppNameBlacklist.IsBlacklisted(portableApp.AppName, BlackListAppNames))
            return null;

        // Apps with no display name are always dropped; apps with an undetectable platform are
        // dropped when SkipUnknownPlatform is set.
        if (string.IsNullOrEmpty(portableApp.DisplayName) || (SkipUnknownPlatform && portableApp.Platform == PlatformType.Undefined))
            return null;

        return portableApp;
    }

    private bool CanAddFile(string exeFile)
    {
        string fileName = exeFile.GetFileName();
        // Excludes the running program's own executable, plus any file whose name ends in
        // setup.exe, such as app-setup.exe.
        if (fileName.EqualsX(AppStartupInfo.ExecutableName))  // this executable will fail anyway...
        {
            return false;
        }

        if (fileName.EndsWithX("setup.exe"))  // skip setup files, etc.
        {
            return false;
        }

        return true;
    }
}
