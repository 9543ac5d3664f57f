namespace FENDANIA.App.UI.Diagnostics;

using System.IO;
using FENDANIA.App.UI.Logging;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

/// <summary>Collects current local logs that may be attached to a bug report.</summary>
internal static class FeedbackLogBundle
{
    private const string CoordinatorLogFileName = "ClientUpdateCoordinator.log";
    private const string AuditDirectoryName = "Audit";
    private const string AuditFilePattern = "PrivilegedOperationHost-*.audit.jsonl";

    /// <summary>Collects the content of each known log file that is present and not empty.</summary>
    public static IReadOnlyList<FeedbackLogFile> CreateDefault()
    {
        // When no existing client log is found, the path LogHelper is configured to write is used;
        // reading it may then simply fail and be skipped.
        var clientLogPath = TryGetLatestClientLogPath() ?? LogHelper.LogFileName;
        return Create(
            clientLogPath,
            AppVariables.AppUserLocalStorageFolder,
            AppVariables.AppStorageFolder);
    }

    // Each source is read independently; a missing or unreadable file is omitted.
    internal static IReadOnlyList<FeedbackLogFile> Create(
        string clientLogPath,
        string userLocalStorageFolder,
        string commonStorageFolder)
    {
        var logs = new List<FeedbackLogFile>();
        AddAvailableLog(logs, FeedbackLogFileKind.QuickInstaller, clientLogPath, "text/plain");
        AddAvailableLog(
            logs,
            FeedbackLogFileKind.ClientUpdateCoordinator,
            Path.Combine(userLocalStorageFolder, CoordinatorLogFileName),
            "text/plain");

        // Bound location discovery to the single known directory and filename pattern.
        var auditDirectory = Path.Combine(commonStorageFolder, AuditDirectoryName);
        // A missing audit directory raises DirectoryNotFoundException, an IOException, so
        // TryGetLatestFile returns null and no audit log is added.
        var latestAuditFile = TryGetLatestFile(auditDirectory, AuditFilePattern);
        if (latestAuditFile is not null)
        {
            AddAvailableLog(logs, FeedbackLogFileKind.PrivilegedOperationHostAudit, latestAuditFile, "application/x-ndjson");
        }

        return logs;
    }

    private static void AddAvailableLog(List<FeedbackLogFile> logs, FeedbackLogFileKind kind, string path, string contentType)
    {
        try
        {
            // ReadWrite and Delete sharing let the file be read while the logger still holds it
            // open or rotates it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the newest part of a log larger than the attachment limit is sent.
            if (stream.Length > FeedbackLogFileRules.MaximumContentBytes)
            {
                stream.Seek(-FeedbackLogFileRules.MaximumContentBytes, SeekOrigin.End);
            }
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // Empty files are left out, so a report never carries a zero-byte attachment.
            if (memory.Length > 0)
            {
                logs.Add(
                    new FeedbackLogFile(
                        kind,
                        Path.GetFileName(path),
                        contentType,
                        memory.ToArray()));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Logs are supplementary and must neither block nor alter bug reporting.
        }
    }

    private static string? TryGetLatestClientLogPath()
    {
        try
        {
            // LogHelper lists newest first, so this picks the newest log that still exists; files
            // removed after listing are skipped.
            return LogHelper.GetLogFiles().FirstOrDefault(File.Exists);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? TryGetLatestFile(string directory, string pattern)
    {
        try
        {
            return Directory
                .EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
