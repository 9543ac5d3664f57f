/*
 * Extension methods for installed-app view models that measure an install folder's size and fill
 * in executables from each installer's relative exec path. AddNewAppUpdates sets the executable at
 * once where an install location is already known. Apps without one are queued and passed to a
 * background pass, which searches Program Files and Program Files (x86) for files whose path ends
 * with the relative exec path. When SelectUniqueProgramFilesMatch finds exactly one hit, the pass
 * derives the install folder from it. That pass calls SetNewExecutable on a thread-pool or
 * dedicated thread, not on the caller's thread.
 */
using System.Collections.Immutable;
using System.Windows;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using ZalnoRia.Core;
using FENDANIA.App.Models;
using ZalnoRia.Core.Windows.IO;
using ZalnoRia.Core.Windows.IO.LongPath;
using ZalnoRia.InstalledApps;
using ZalnoRia.Core.Common;

namespace FENDANIA.App.UI;

public static class AppViewModelExtensions
{
    /// <summary>
    /// Shows progress and errors through AppSizeText, and rethrows every exception so the caller
    /// still sees the failure.
    /// </summary>
    public static void SetDirSize(this InstalledAppViewModel app, CancellationToken ct)
    {
        if (app.InstallLocation.IsValidInstallFolder() == false)
        {
            app.AppSizeText = "Invalid folder path";
            return;
        }

        app.AppSizeText = "Scanning...";
        try
        {
            app.AppSize = app.InstallLocation.GetDirectorySizeApi(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without touching AppSizeText, so the text stays at
            // "Scanning...".
            throw;
        }
        catch (Exception e)
        {
            // Other failures put their message in AppSizeText before rethrowing.
            app.AppSizeText = e.Message;
            throw;
        }
    }

    /// <summary>
    /// Each app falls into one of three cases. An exec path with no install location is queued for
    /// a search. An exec path with an install location is applied now. Anything else is left as it
    /// is.
    /// </summary>
    public static void AddNewAppUpdates(this ICollection<InstalledAppViewModel> list, List<SWInstaller> newUpdates)
    {
        // STEP 1 – set executables synchronously.
        // We capture anything that needs an async validation step.
        var validationList = new Dictionary<InstalledAppViewModel, string>(list.Count);

        foreach (var newApp in list)
        {
            try
            {
                if (newApp.SoftwareInstaller?.ExecPath.IsNotNullOrWhiteSpace() == true && string.IsNullOrEmpty(newApp.InstallLocation))
                {
                    // A key already in the dictionary makes Add throw, and the catch below wraps
                    // that.
                    validationList.Add(newApp, newApp.SoftwareInstaller.ExecPath);
                }
                else if (newApp.SoftwareInstaller?.ExecPath.IsNotNullOrWhiteSpace() == true && newApp.InstallLocation.IsNotNullOrWhiteSpace())
                {
                    newApp.SetNewExecutable(newApp.InstallLocation, newApp.SoftwareInstaller.ExecPath);
                    newApp.SetAppUpdateStatus();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Wrapping stops the loop, so apps handled earlier keep their changes and no
                // queued search is started.
                throw new ZalnoRia.Core.CoreException($"Error adding new update for: {newApp.DisplayName}", e);
            }
        }

        // STEP 2 – fire a single CPU-bound background task for all pending validations.
        // This runs independently of the caller, so any thrown exception lands on the task
        // rather than crashing the process.
        if (validationList.Count > 0)
        {
            // The search runs at normal priority with no cancellation token.
            _ = ApplySoftwareInstallValuesAsync(validationList);
        }
    }

    /// <summary>
    /// Forwards to the internal overload with no priority observer.
    /// </summary>
    public static Task ApplySoftwareInstallValuesAsync(this Dictionary<InstalledAppViewModel, string> findInstallLocations, bool lowPriority = false, CancellationToken ct = default)
        => ApplySoftwareInstallValuesAsync(findInstallLocations, lowPriority, observePriority: null, ct);

    internal static Task ApplySoftwareInstallValuesAsync(
        Dictionary<InstalledAppViewModel, string> findInstallLocations,
        bool lowPriority,
        Action<ThreadPriority>? observePriority,
        CancellationToken ct)
    {
        // The work runs on a long-running task whose thread priority is lowered. This path has no
        // catch, so a QIAppException from a bad entry faults the returned task.
        if (lowPriority)
            return Task.Factory.StartNew(
                () => ApplySoftwareInstallValuesAtLowPriority(findInstallLocations, observePriority, ct),
                ct,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

        // Because the token is passed to Task.Run, a token that is already cancelled ends the task
        // as cancelled before the body runs.
        return Task.Run(() =>
        {
            try
            {
                // The observer sees the priority of the pool thread as it is; nothing is changed
                // on this path.
                observePriority?.Invoke(Thread.CurrentThread.Priority);
                ApplySoftwareInstallValues(findInstallLocations: findInstallLocations, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is passed on to the task.
                throw;
            }
            catch (Exception ex)
            {
                // Logged only, so fire-and-forget callers get a trace line rather than a hard crash.
                System.Diagnostics.Trace.WriteLine(ex);
            }
        }, ct);
    }

    private static void ApplySoftwareInstallValuesAtLowPriority(
        Dictionary<InstalledAppViewModel, string> findInstallLocations,
        Action<ThreadPriority>? observePriority,
        CancellationToken ct)
    {
        var currentThread = Thread.CurrentThread;
        // The priority is saved first so the finally block can restore it even when the search
        // throws.
        var previousPriority = currentThread.Priority;
        try
        {
            currentThread.Priority = ThreadPriority.BelowNormal;
            observePriority?.Invoke(currentThread.Priority);
            ApplySoftwareInstallValues(findInstallLocations, ct);
        }
        finally
        {
            currentThread.Priority = previousPriority;
        }
    }

    /// <summary>
    /// Works through the entries in order, and a throw stops all the entries after it. A token
    /// cancelled between entries throws. Cancellation during a search returns quietly instead.
    /// </summary>
    private static void ApplySoftwareInstallValues(
        Dictionary<InstalledAppViewModel, string> findInstallLocations, CancellationToken ct)
    {
        foreach (var findInstallLocation in findInstallLocations)
        {
            ct.ThrowIfCancellationRequested();

            var newApp = findInstallLocation.Key;
            if (newApp.SoftwareInstaller is not { } si)
            {
                throw new QIAppException("SoftwareInstaller is NULL.");
            }

            if (string.IsNullOrEmpty(si.ExecPath))
            {
                throw new QIAppException("SoftwareInstaller.ExecPath is empty.");
            }

            string getExecPath = si.ExecPath!;

            // A blank file name means nothing is searched and this app is left unchanged.
            string test = getExecPath.GetFileName(false) ?? string.Empty;
            string? programFilesMatch = null;

            if (string.IsNullOrWhiteSpace(test) == false)
            {
                try
                {
                    var programFilesMatches = FindExactRelativeExecutables(WinPathHelper.ProgramFiles, getExecPath, test, ct);
                    var programFilesX86Matches = FindExactRelativeExecutables(WinPathHelper.ProgramFilesX86, getExecPath, test, ct);

                    programFilesMatch = SelectUniqueProgramFilesMatch(
                        newApp.Platform,
                        programFilesMatches,
                        programFilesX86Matches);
                }
                catch (OperationCanceledException)
                {
                    // Returning here drops every remaining entry without raising an error.
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // OneDrive/Program Files can contain access-denied child paths.
                }
            }

            // Access-denied or ambiguous searches leave the match null, so the app keeps no new
            // folder.
            if (string.IsNullOrEmpty(programFilesMatch) == false)
            {
                // Strip the exec-file-relative suffix (length = getExecPath.Length) to get
                // just the folder portion – no substring search needed.
                string folder = programFilesMatch.Substring(0, programFilesMatch.Length - getExecPath.Length)
                                                 .TrimEnd('\\', '/');
                newApp.SetNewExecutable(folder, newApp.SoftwareInstaller.ExecPath);
            }
        }
    }

    /// <summary>
    /// x64 prefers Program Files, and every other platform prefers Program Files (x86). If the
    /// preferred root has two different matches, the result is null and the other root is never
    /// tried. The other root is used only when the preferred root has none.
    /// </summary>
    internal static string? SelectUniqueProgramFilesMatch(
        PlatformType platform,
        IReadOnlyCollection<string> programFilesMatches,
        IReadOnlyCollection<string> programFilesX86Matches)
    {
        // EnumerateFiles uses case-insensitive path matching and can return the same file
        // through OneDrive and a local Program Files alias. Dedupe each root independently.
        var preferredMatches = platform == PlatformType.x64 ? programFilesMatches : programFilesX86Matches;
        var secondaryMatches = platform == PlatformType.x64 ? programFilesX86Matches : programFilesMatches;

        var uniquePreferredMatches = preferredMatches.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (uniquePreferredMatches.Count > 0)
            return uniquePreferredMatches.Count == 1 ? uniquePreferredMatches[0] : null;

        var uniqueSecondaryMatches = secondaryMatches.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return uniqueSecondaryMatches.Count == 1 ? uniqueSecondaryMatches[0] : null;
    }

    private static IReadOnlyCollection<string> FindExactRelativeExecutables(
        string root,
        string relativeExecPath,
        string execName,
        CancellationToken ct)
    {
        // A blank or missing root (for example, no x86 folder) yields an empty list, not an error.
        if (string.IsNullOrWhiteSpace(root) || root.DirectoryExists(false) == false)
            return [];

        // The leading backslash makes the match fall on a folder boundary, so "\bin\foo.exe" does
        // not match "...\xbin\foo.exe". Turning '/' into '\' keeps the length, which the folder
        // cut in ApplySoftwareInstallValues relies on.
        var suffix = "\\" + relativeExecPath.Replace('/', '\\').TrimStart('\\');

        // ToList enumerates here, inside the caller's try. Cancellation is checked only as each
        // path passes the suffix filter.
        return LongPathDirectory.EnumerateFiles(root, execName, true)
            .Where(path => path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(path =>
            {
                ct.ThrowIfCancellationRequested();
                return path;
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
