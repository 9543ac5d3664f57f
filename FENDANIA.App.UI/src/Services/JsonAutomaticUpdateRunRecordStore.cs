using System.Text.Json;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Exact-path store of the last automatic-update run. The path is derived by the composer from
/// the owned data root; this type does not discover paths.
/// </summary>
public sealed class JsonAutomaticUpdateRunRecordStore : IAutomaticUpdateRunRecordStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _recordPath;

    public JsonAutomaticUpdateRunRecordStore(string recordPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordPath);
        _recordPath = Path.GetFullPath(recordPath);
    }

    /// <summary>
    /// Before the first run there is no file, which reads as an empty record.
    /// </summary>
    public async Task<AutomaticUpdateRunRecord> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_recordPath))
        {
            return AutomaticUpdateRunRecord.Empty;
        }

        await using FileStream stream = File.OpenRead(_recordPath);
        return await JsonSerializer.DeserializeAsync<AutomaticUpdateRunRecord>(
                stream, SerializerOptions, cancellationToken).ConfigureAwait(false) ??
            throw new InvalidDataException("Automatic-update run record is empty or invalid.");
    }

    public async Task SaveAsync(AutomaticUpdateRunRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        string? folderPath = Path.GetDirectoryName(_recordPath);
        if (folderPath is null)
        {
            throw new InvalidOperationException("Automatic-update run record has no parent directory.");
        }

        Directory.CreateDirectory(folderPath);
        // Written to a temporary file in the same folder and moved over the record, so a reader
        // never sees a partial record.
        string temporaryPath = Path.Combine(
            folderPath,
            $".{Path.GetFileName(_recordPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (FileStream stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, record, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
            }

            File.Move(temporaryPath, _recordPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
