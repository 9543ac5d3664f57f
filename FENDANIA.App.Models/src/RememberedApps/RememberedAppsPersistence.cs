using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

using ZalnoRia.Core.Common.Json;

using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// The whole of the remembered observations, exactly as it is written to
/// disk.
/// </summary>
public sealed class RememberedAppsDocument
{
    /// <summary>
    /// Written into every document; defaults to 1 for new documents and for files that omit it.
    /// </summary>
    public int                        SchemaVersion    { get; set; } = 1;
    public DateTime?                  SystemBootTimeUtc{ get; set; }
    public List<RememberedApp>        Apps             { get; set; } = [];
}

/// <summary>
/// <c>RememberedApps.json</c>.
///
/// A missing file is the normal first-run state and loads as nothing. An
/// unreadable one is recovered from the last good copy or reported, never
/// silently treated as empty.
/// </summary>
public sealed class RememberedAppFilePersistence : IRememberedAppPersistence
{
    public const string FileName = "RememberedApps.json";

    private static readonly JsonSerializerOptions JsonOptions = JsonHelper.DefaultJsonSerializer;

    private readonly string _filePath;

    public RememberedAppFilePersistence(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(AppVariables.AppUserLocalStorageFolder, FileName);
    }

    public string FilePath   => _filePath;
    public string BackupPath => _filePath + ".bak";
    private string TempPath  => _filePath + ".tmp";

    public RememberedAppsDocument? Load()
    {
        // A null, blank or unparsable main file falls through to the backup.
        if (TryRead(_filePath, out RememberedAppsDocument? document)) { return document; }

        // Checked before reading the backup so a corrupt main file is told apart from first run.
        bool hadFile = File.Exists(_filePath);
        if (TryRead(BackupPath, out RememberedAppsDocument? recovered))
        {
            Trace.WriteLine($"*** {nameof(RememberedAppFilePersistence)}: '{_filePath}' was unreadable; recovered from '{BackupPath}'.");
            return recovered;
        }

        // Only when neither file exists is null returned; any existing but unreadable file throws
        // so a later Save cannot replace it with an empty document.
        if (!hadFile && !File.Exists(BackupPath))
        {
            // First run: nothing has ever been written, which is not an error.
            return null;
        }

        throw new InvalidDataException(
            $"Remembered apps could not be read from '{_filePath}' and no usable backup exists at '{BackupPath}'. " +
            "Refusing to continue so the existing file is not overwritten.");
    }

    public void Save(RememberedAppsDocument document)
    {
        string? directory = Path.GetDirectoryName(_filePath);
        // An empty directory means a bare file name in the working folder, which needs no
        // creation.
        if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }

        string json = JsonSerializer.Serialize(document, JsonOptions);

        // Write-to-temp, then swap with the previous copy kept as .bak, so a
        // torn write can never leave the only copy half-written.
        File.WriteAllText(TempPath, json, Encoding.UTF8);

        if (File.Exists(_filePath))
        {
            // Atomically swaps the new content in and keeps the prior file as .bak for Load to
            // fall back on.
            File.Replace(TempPath, _filePath, BackupPath, ignoreMetadataErrors: true);
        }
        else
        {
            // No previous file means nothing to back up; overwrite clears a stale target left by a
            // race.
            File.Move(TempPath, _filePath, overwrite: true);
        }
    }

    private static bool TryRead(string path, out RememberedAppsDocument? document)
    {
        document = null;
        try
        {
            if (!File.Exists(path)) { return false; }

            string fileText = File.ReadAllText(path);
            // Blank text is treated as unreadable rather than as an empty document, so Load tries
            // the backup.
            if (string.IsNullOrWhiteSpace(fileText)) { return false; }

            document = JsonSerializer.Deserialize<RememberedAppsDocument>(fileText, JsonOptions);
            return document is not null;
        }
        catch (Exception e)
        {
            // Every failure becomes false; Load decides whether it is first run, recovery or an
            // error.
            Trace.WriteLine($"*** {nameof(RememberedAppFilePersistence)}: could not read '{path}'.\n{e}");
            return false;
        }
    }
}
