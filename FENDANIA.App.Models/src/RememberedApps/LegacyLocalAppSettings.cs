/*
 * Reads the old per-user settings JSON once and folds its entries into a caller-supplied
 * RememberedAppsDocument, then renames the old file with a ".migrated" suffix so it is kept but
 * not read again. MigrateInto checks that the file exists, deserializes it, and hands each entry
 * to Migrate. Migrate drops entries with nothing worth keeping, merges entries that match an
 * existing record on the seven legacy identity fields, and appends the rest as new records. Each
 * outcome is counted and described in a MigrationReport, and exceptions are recorded there as
 * Failure instead of being thrown. The document is changed only in memory; nothing here saves it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using ZalnoRia.Core.Common.Json;
using ZalnoRia.InstalledApps;

using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// The shape of the old per-user <c>LocalAppSettings.json</c>, read once by
/// the migration and never written again.
/// </summary>
public sealed class LegacyLocalAppSettingsDocument
{
    public DateTime? SystemBootTime { get; set; }

    public List<LegacyLocalAppSettings> Apps { get; set; } = [];
}

/// <inheritdoc cref="LegacyLocalAppSettingsDocument"/>
public sealed class LegacyLocalAppSettings
{
    public string?          AppName    { get; set; }
    public string?          Publisher  { get; set; }
    public PlatformType     Platform   { get; set; }
    public int              Language   { get; set; }
    public bool             IsPortable { get; set; }
    public bool?            IsMsi      { get; set; }
    public bool             IsCurrentUser { get; set; }
    public LegacyIgnoreUpdate? IgnoreUpdate { get; set; }

    public DateTime? LastUpdated   { get; set; }

    public bool     RestartRequired{ get; set; }

    public DateTime CreatedTime    { get; set; }
}

/// <summary>
/// The old <c>IgnoreUpdate</c> shape, kept apart from the current one so
/// that the migration can still read the old records.
/// </summary>
public sealed class LegacyIgnoreUpdate
{
    [JsonPropertyName("versionToIgnore"), JsonConverter(typeof(JsonVersionConverter))]
    public Version? VersionToIgnore  { get; set; }

    [JsonPropertyName("ignoreType")]
    public IgnoreVersionType IgnoreType { get; set; }

    /// <summary>
    /// Builds a new current IgnoreUpdate from the two old fields; both the insert path and the
    /// merge path use it.
    /// </summary>
    public IgnoreUpdate ToCurrent() => new()
    {
        IgnoreType     = IgnoreType,
        VersionToIgnore= VersionToIgnore,
    };
}

/// <summary>
/// One-way migration from <c>LocalAppSettings.json</c> into a
/// <see cref="RememberedAppsDocument"/>. The legacy file is renamed — kept,
/// never deleted.
/// </summary>
public sealed class LegacyLocalAppSettingsMigration : IRememberedAppMigration
{
    public const string LegacyFileName = "LocalAppSettings.json";

    /// <remarks>Appended to the legacy file name to preserve the file.</remarks>
    public const string MigratedSuffix = ".migrated";

    private static readonly JsonSerializerOptions JsonOptions = JsonHelper.DefaultJsonSerializer;

    private readonly string   _legacyFilePath;
    /// <summary>
    /// Used only for the CreatedTimeUtc fallback, so a caller can pass a fixed clock to get
    /// predictable output.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    public LegacyLocalAppSettingsMigration(string? legacyFilePath = null,
        Func<DateTime>? utcNow = null)
    {
        _legacyFilePath = legacyFilePath
                          ?? Path.Combine(AppVariables.AppUserLocalStorageFolder, LegacyFileName);
        _utcNow         = utcNow ?? (() => DateTime.UtcNow);
    }

    public string LegacyFilePath  => _legacyFilePath;
    public string MigratedFilePath => _legacyFilePath + MigratedSuffix;

    public MigrationReport MigrateInto(RememberedAppsDocument document)
    {
        MigrationReport report = new();

        try
        {
            // A missing file returns an empty report with no reads and no Failure, so RanAnything
            // is false.
            if (!File.Exists(_legacyFilePath)) { return report; }

            // A null result means the JSON parsed to null or had a null Apps list. A blank file
            // yields an empty list instead, so it still gets renamed. Malformed JSON throws and is
            // caught below, which also leaves the file unrenamed.
            List<LegacyLocalAppSettings>? legacy = ReadLegacy();
            if (legacy is null)
            {
                // Not a valid document — leave it alone entirely.
                report.Failure = $"'{_legacyFilePath}' could not be read; it has been left untouched.";
                Trace.WriteLine($"*** {report}");
                return report;
            }

            report.LegacyRecordsRead = legacy.Count;

            // Entries are handled in file order. A record appended by Migrate can match a later
            // entry, so two identical legacy entries produce one migration plus one merged
            // duplicate.
            foreach (LegacyLocalAppSettings entry in legacy) { Migrate(entry, document, report); }

            // This runs only after every entry has been processed. An exception earlier leaves the
            // legacy file in place, but records already added to the document stay added.
            PreserveLegacyFile(report);
        }
        catch (Exception e)
        {
            // Only the message is kept in the report; the full exception goes to the trace.
            report.Failure = e.Message;
            Trace.WriteLine($"*** Legacy remembered-apps migration failed.\n{e}");
        }

        Trace.WriteLine($"*** {report}");
        return report;
    }

    private void Migrate(LegacyLocalAppSettings entry, RememberedAppsDocument document, MigrationReport report)
    {
        string summary = Describe(entry);

        // This check comes before the duplicate search, so empty entries never merge into or
        // create records.
        if (!HasSomethingToRemember(entry))
        {
            report.SkippedNothingToRemember++;
            return;
        }

        // Only the first match is used. The comparison ignores case for name and publisher, treats
        // a null publisher as empty, and requires IsMsi to be equal including null.
        RememberedApp? existing = document.Apps.FirstOrDefault(r => IsSameLegacyRecord(r, entry));
        if (existing is not null)
        {
            MergeInto(existing, entry);
            report.MergedDuplicates++;
            report.Decisions.Add($"merged duplicate: {summary}");
            return;
        }

        document.Apps.Add(ToRememberedApp(entry));
        report.Migrated++;
        report.Decisions.Add($"migrated: {summary} (ignore={entry.IgnoreUpdate?.IgnoreType ?? IgnoreVersionType.None}, " +
                             $"restart={entry.RestartRequired}, lastUpdated={entry.LastUpdated?.ToString("o") ?? "none"})");
    }

    private List<LegacyLocalAppSettings>? ReadLegacy()
    {
        string fileText = File.ReadAllText(_legacyFilePath);
        // A blank file counts as a valid document with no entries.
        if (string.IsNullOrWhiteSpace(fileText)) { return []; }

        LegacyLocalAppSettingsDocument? document =
            JsonSerializer.Deserialize<LegacyLocalAppSettingsDocument>(fileText, JsonOptions);
        return document?.Apps;
    }

    private void PreserveLegacyFile(MigrationReport report)
    {
        try
        {
            // overwrite replaces a ".migrated" file left by an earlier run.
            File.Move(_legacyFilePath, MigratedFilePath, overwrite: true);
            report.Decisions.Add($"legacy file preserved as '{MigratedFilePath}'");
        }
        catch (Exception e)
        {
            // Failing to rename the old file must not fail the migration.
            Trace.WriteLine($"*** Could not rename '{_legacyFilePath}'; leaving it in place.\n{e}");
            report.Decisions.Add($"legacy file could not be renamed: {e.Message}");
        }
    }

    /// <summary>
    /// A null AppName becomes empty, matching how IsSameLegacyRecord compares it. A non-default
    /// CreatedTime of Local or Unspecified kind is converted to UTC by ToUniversalTime.
    /// </summary>
    private RememberedApp ToRememberedApp(LegacyLocalAppSettings entry) => new()
    {
        AppName               = entry.AppName ?? string.Empty,
        Publisher             = entry.Publisher,
        Platform              = entry.Platform,
        Language              = entry.Language,
        IsPortable            = entry.IsPortable,
        IsCurrentUser         = entry.IsCurrentUser,
        IsMsi                 = entry.IsMsi,
        IgnoreUpdate          = entry.IgnoreUpdate?.ToCurrent() ?? new IgnoreUpdate(),
        RestartRequired       = entry.RestartRequired,
        LastUpdated           = entry.LastUpdated,

        // An unset CreatedTime falls back to the migration time rather than
        // DateTime.MinValue.
        CreatedTimeUtc        = entry.CreatedTime == default ? _utcNow() : entry.CreatedTime.ToUniversalTime(),
    };

    /// <summary>
    /// Each field only moves toward "more remembered". An ignore is copied only when the target has
    /// none, so an existing ignore is never replaced. A later entry's LastUpdated replaces an
    /// earlier one, while a null one changes nothing.
    /// </summary>
    private static void MergeInto(RememberedApp target, LegacyLocalAppSettings entry)
    {
        // An ignore decision wins over "no opinion", and the more recent
        // observation wins a conflict.
        if (IsIgnoring(entry) && !IsIgnoring(target))
        {
            target.IgnoreUpdate = entry.IgnoreUpdate?.ToCurrent() ?? new IgnoreUpdate();
        }

        // Merging can set the restart flag but never clears it.
        if (entry.RestartRequired) { target.RestartRequired = true; }

        if (entry.LastUpdated is not null &&
            (target.LastUpdated is null || entry.LastUpdated > target.LastUpdated))
        {
            target.LastUpdated = entry.LastUpdated;
        }
    }

    /// <summary>
    /// The old identity comparison, restricted to the seven identity fields
    /// the legacy document carries.
    /// </summary>
    private static bool IsSameLegacyRecord(RememberedApp remembered, LegacyLocalAppSettings entry) =>
        string.Equals(remembered.AppName, entry.AppName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(remembered.Publisher ?? string.Empty, entry.Publisher ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
        remembered.Platform      == entry.Platform &&
        remembered.Language      == entry.Language &&
        remembered.IsPortable    == entry.IsPortable &&
        remembered.IsCurrentUser == entry.IsCurrentUser &&
        remembered.IsMsi         == entry.IsMsi;

    /// <summary>
    /// This is the inverse of RememberedApp.IsEmpty applied to the legacy shape, so skipped entries
    /// are exactly those that would be stored empty.
    /// </summary>
    private static bool HasSomethingToRemember(LegacyLocalAppSettings entry) =>
        IsIgnoring(entry) || entry.RestartRequired || entry.LastUpdated is not null;

    /// <summary>
    /// A missing IgnoreUpdate and one of type None both count as not ignoring.
    /// </summary>
    private static bool IsIgnoring(LegacyLocalAppSettings entry) =>
        entry.IgnoreUpdate is { IgnoreType: not IgnoreVersionType.None };

    private static bool IsIgnoring(RememberedApp remembered) =>
        remembered.IgnoreUpdate is { IgnoreType: not IgnoreVersionType.None };

    /// <summary>
    /// Lists the seven identity fields that IsSameLegacyRecord compares, so merge decisions in the
    /// report can be checked against them.
    /// </summary>
    private static string Describe(LegacyLocalAppSettings entry) =>
        $"{entry.AppName} / {entry.Publisher} / {entry.Platform} / lcid={entry.Language} / " +
        $"portable={entry.IsPortable} / currentUser={entry.IsCurrentUser} / msi={entry.IsMsi?.ToString() ?? "null"}";
}

/// <summary>What a migration run did, for diagnostics.</summary>
public sealed class MigrationReport
{
    /// <summary>
    /// Counts every entry read, including skipped ones. When no exception interrupts the loop,
    /// Migrated + MergedDuplicates + SkippedNothingToRemember equals it.
    /// </summary>
    public int LegacyRecordsRead        { get; set; }
    public int Migrated                 { get; set; }
    public int SkippedNothingToRemember { get; set; }
    public int MergedDuplicates         { get; set; }
    public List<string> Decisions       { get; } = [];
    public string? Failure              { get; set; }

    /// <summary>Whether there was anything to report on.</summary>
    public bool RanAnything => LegacyRecordsRead > 0 || Failure is not null;

    /// <summary>
    /// A Failure replaces the counts entirely, even if some entries were processed before it
    /// occurred.
    /// </summary>
    public override string ToString() => Failure is not null
                                             ? $"Legacy remembered-apps migration failed: {Failure}"
                                             : $"Legacy remembered-apps migration: read {LegacyRecordsRead}, migrated {Migrated}, " +
                                               $"merged {MergedDuplicates} duplicates, skipped {SkippedNothingToRemember} with nothing to remember.";
}
