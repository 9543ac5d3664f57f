/*
 * Appends UTC-timestamped lines to a single log file, rolling it to a '.1' copy once it reaches
 * the size limit. WriteError logs a given exception object once per instance, and WriteLifecycle
 * writes a diagnostic as one JSON line; both go through Write, which swallows I/O and access
 * errors so logging cannot fail the caller.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENDANIA.ClientUpdate.Coordinator;

public sealed class CoordinatorLog(string path)
{
    private readonly HashSet<Exception> _reportedExceptions = new(ReferenceEqualityComparer.Instance);
    private static readonly JsonSerializerOptions LifecycleJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// 1 MiB; checked before each append, so the file can end slightly above it.
    /// </summary>
    private const long MaximumBytes = 1_048_576;
    public void WriteError(Exception exception, string context)
    {
        lock (_reportedExceptions)
            if (!_reportedExceptions.Add(exception))
                return;

        Write($"Error {context} {exception}");
    }
    public void Write(string message)
    {
        // Moving with overwrite keeps only one earlier generation.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); if (File.Exists(path) && new FileInfo(path).Length >= MaximumBytes) File.Move(path, path + ".1", true); File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}"); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void WriteLifecycle(CoordinatorLifecycleDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        Write(JsonSerializer.Serialize(diagnostic, LifecycleJsonOptions));
    }
}
