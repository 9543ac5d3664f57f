/*
 * Persists AnalyticsLocalState as JSON encrypted through an IAnalyticsStateProtector. By default
 * the file sits in AppVariables.AppUserLocalStorageFolder and DPAPI does the encryption. SaveAsync
 * validates, serializes, encrypts, writes a .tmp sibling and moves it over the target; LoadAsync
 * decrypts, deserializes, validates and de-duplicates. Both run under one gate and zero their
 * plaintext and ciphertext buffers afterwards. A missing file loads as AnalyticsLocalState.Empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Analytics;

/// <summary>Stores the small identity/state file atomically under LocalAppData.</summary>
public sealed class FileAnalyticsStateStore : IAnalyticsStateStore, IDisposable
{
    public const string DefaultFileName = "usage-analytics-state.dat";
    /// <summary>
    /// Must equal AnalyticsLocalState.CurrentSchemaVersion, or every newly created state fails
    /// Validate.
    /// </summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _filePath;
    private readonly IAnalyticsStateProtector _protector;
    private readonly ILogger<FileAnalyticsStateStore> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileAnalyticsStateStore(ILogger<FileAnalyticsStateStore> logger)
        : this(Path.Combine(AppVariables.AppUserLocalStorageFolder, DefaultFileName),
            DpapiAnalyticsStateProtector.Instance, logger)
    {
    }

    internal FileAnalyticsStateStore(
        string filePath,
        IAnalyticsStateProtector protector,
        ILogger<FileAnalyticsStateStore> logger)
    {
        _filePath = !string.IsNullOrWhiteSpace(filePath)
            ? Path.GetFullPath(filePath)
            : throw new ArgumentException("An analytics-state path is required.", nameof(filePath));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<AnalyticsLocalState> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(AnalyticsLocalState state, CancellationToken cancellationToken)
    {
        // Validating before any I/O means an invalid state never reaches disk, and the existing
        // file keeps its previous content.
        Validate(state);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(_filePath)
                ?? throw new InvalidOperationException("The analytics-state path has no parent directory.");
            Directory.CreateDirectory(directory);

            var plaintext = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
            byte[]? encrypted = null;
            // The target is replaced only after the new bytes are fully written and flushed, so an
            // interrupted write leaves the previous file in place.
            var tempPath = _filePath + ".tmp";
            try
            {
                encrypted = _protector.Protect(plaintext);
                await using (var stream = new FileStream(
                    tempPath, FileMode.Create, FileAccess.Write, FileShare.Read,
                    bufferSize: 4096,
                    FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                File.Move(tempPath, _filePath, overwrite: true);
            }
            finally
            {
                // Both buffers hold identifiers, so they are zeroed whether the save succeeded or
                // not.
                CryptographicOperations.ZeroMemory(plaintext);
                if (encrypted is not null)
                {
                    CryptographicOperations.ZeroMemory(encrypted);
                }

                // After a successful move the temp file is gone; after a failure, a partial temp
                // file is removed here.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AnalyticsLocalState> ReadAsync(CancellationToken cancellationToken)
    {
        // Empty passes Validate: schema 1, no identifier, year 0 and all counters 0.
        if (!File.Exists(_filePath))
        {
            return AnalyticsLocalState.Empty;
        }

        // Read errors here propagate unchanged, because only the decrypt-and-parse block below
        // converts failures.
        var encrypted = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);

        byte[]? plaintext = null;
        try
        {
            plaintext = _protector.Unprotect(encrypted);
            var state = JsonSerializer.Deserialize<AnalyticsLocalState>(plaintext, JsonOptions)
                ?? throw new InvalidDataException("The usage-analytics state is invalid.");
            Validate(state);
            // Validate has already counted the raw stored list, so the count limits apply before
            // de-duplication.
            return state with
            {
                PendingDeletionIdentifiers = state.PendingDeletionIdentifiers
                    .Distinct(StringComparer.Ordinal)
                    .ToArray(),
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _ = exception; // Storage faults are sanitized and never forwarded as telemetry.
            _logger.LogDebug("Unable to read usage-analytics state.");
            // Every failure except cancellation, including Validate's own InvalidDataException,
            // becomes a fresh InvalidDataException with no inner exception.
            throw new InvalidDataException("The usage-analytics state is invalid.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    private static void Validate(AnalyticsLocalState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Example: an identifier with year 0, or a null identifier with year 2025, is rejected.
        // Sixteen pending entries with no current identifier pass, but sixteen plus a current
        // identifier fail.
        if (state.SchemaVersion != SchemaVersion ||
            state.LastAttemptUtcDayNumber < 0 ||
            state.LastSuccessfulUtcDayNumber < 0 ||
            state.NextAttemptUtcTicks < 0 ||
            (state.CurrentIdentifier is null) != (state.CurrentIdentifierYear == 0) ||
            (state.CurrentIdentifier is not null &&
                (state.CurrentIdentifierYear < 2000 ||
                    !AnalyticsIdentifierManager.IsValidIdentifier(state.CurrentIdentifier))) ||
            state.PendingDeletionIdentifiers.Count > AnalyticsIdentifierManager.MaxPendingDeletionIdentifiers ||
            (state.CurrentIdentifier is not null &&
                state.PendingDeletionIdentifiers.Count >= AnalyticsIdentifierManager.MaxPendingDeletionIdentifiers) ||
            state.PendingDeletionIdentifiers.Any(
                identifier => !AnalyticsIdentifierManager.IsValidIdentifier(identifier)))
        {
            throw new InvalidDataException("The usage-analytics state is invalid.");
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}
