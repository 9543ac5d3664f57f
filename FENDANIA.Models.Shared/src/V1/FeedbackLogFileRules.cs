/*
 * Checks a set of feedback log attachments against a fixed allow-list: at most three files, each
 * kind at most once, and each file with its kind's name pattern, exact content type and 1 to
 * 1,048,576 bytes of content. IsValid runs the checks, taking the expected name and content type
 * from TryGetExpected and the name rules from IsExpectedFileName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FENDANIA.Models.Shared.V1;

public static class FeedbackLogFileRules
{
    public const int MaximumFiles = 3;
    public const int MaximumContentBytes = 1_048_576;

    public static bool IsValid(IList<FeedbackLogFile>? logs, out string error)
    {
        error = null;
        // No attachments at all is valid, and error stays null.
        if (logs == null || logs.Count == 0) return true;
        // Duplicate kinds are found by comparing the distinct-kind count with the list count; for
        // example, two QuickInstaller entries give 1 distinct kind against 2 entries.
        if (logs.Count > MaximumFiles || logs.Select(log => log.Kind).Distinct().Count() != logs.Count)
        {
            error = "Feedback logs must contain each known file kind at most once.";
            return false;
        }

        foreach (var log in logs)
        {
            // The checks stop at the first failure, so an unknown kind fails before its name is
            // read. Content type is compared ordinally, so "Text/Plain" fails.
            if (!TryGetExpected(log.Kind, out var exactName, out var contentType)
                || !IsExpectedFileName(log.Kind, log.FileName, exactName)
                || !string.Equals(log.ContentType, contentType, StringComparison.Ordinal)
                || log.Content == null || log.Content.Length == 0 || log.Content.Length > MaximumContentBytes)
            {
                error = "Feedback log kind, name, content type, or content is invalid.";
                return false;
            }
        }
        return true;
    }

    public static bool TryGetExpected(FeedbackLogFileKind kind, out string fileName, out string contentType)
    {
        (fileName, contentType) = kind switch
        {
            FeedbackLogFileKind.QuickInstaller => ("QuickInstaller.log", "text/plain"),
            FeedbackLogFileKind.ClientUpdateCoordinator => ("ClientUpdateCoordinator.log", "text/plain"),
            FeedbackLogFileKind.PrivilegedOperationHostAudit => ("PrivilegedOperationHost.audit.jsonl", "application/x-ndjson"),
            _ => (string.Empty, string.Empty)
        };
        // Unknown kinds fall through to the empty pair, and the empty name is what reports
        // failure.
        return fileName.Length > 0;
    }

    private static bool IsExpectedFileName(FeedbackLogFileKind kind, string fileName, string exactName)
    {
        // Path.GetFileName strips any directory part, so a name like "logs/QuickInstaller.log"
        // differs from its result and is rejected.
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 128 || Path.GetFileName(fileName) != fileName)
        {
            return false;
        }

        // QuickInstaller never uses exactName, so "QuickInstaller-old.log" passes, while
        // ClientUpdateCoordinator must match its exact name.
        return kind switch
        {
            // These kinds accept any file name within the allow-listed prefix and suffix.
            FeedbackLogFileKind.QuickInstaller => fileName.StartsWith("QuickInstaller", StringComparison.Ordinal)
                && fileName.EndsWith(".log", StringComparison.Ordinal),
            FeedbackLogFileKind.PrivilegedOperationHostAudit => string.Equals(fileName, exactName, StringComparison.Ordinal)
                || (fileName.StartsWith("PrivilegedOperationHost-", StringComparison.Ordinal)
                && fileName.EndsWith(".audit.jsonl", StringComparison.Ordinal)),
            _ => string.Equals(fileName, exactName, StringComparison.Ordinal)
        };
    }
}
