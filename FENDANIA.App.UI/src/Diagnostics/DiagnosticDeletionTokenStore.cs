/*
 * Keeps opaque gateway deletion tokens in one per-user file, encrypted with Windows DPAPI, holding
 * a versioned JSON document of token records. Every change runs under a single-slot semaphore: the
 * whole file is read, changed in memory, and written back through a temporary file. While reading,
 * records are also normalized: bad timestamps get a fresh window, expired records that are not
 * pending are dropped, and duplicate tokens are removed; if any of this changes the list, the file
 * is rewritten at once. PendingDeletionAdded fires after a write that can queue deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZalnoRia.Core.Common.Json;
using Microsoft.Extensions.Logging;
using FENDANIA.Models.Shared;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Current-user DPAPI protection for sensitive gateway deletion tokens.
/// </summary>
internal sealed class DpapiDiagnosticTokenProtector : IDiagnosticTokenProtector
{
    private DpapiDiagnosticTokenProtector() { }
    /// <summary>
    /// Uses no extra entropy and the CurrentUser scope, so only the same Windows account can
    /// unprotect the file.
    /// </summary>
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] ciphertext) => ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
    public static DpapiDiagnosticTokenProtector Instance { get; } = new();
}

/// <summary>
/// Protected per-user store for opaque gateway deletion tokens.
/// Tokens are never logged; records are keyed by the token itself and physically removable
/// after gateway-confirmed deletion.
/// </summary>
public sealed class DiagnosticDeletionTokenStore
    : IDiagnosticDeletionTokenStore, IDisposable
{
    public const string DefaultFileName = "diagnostic-deletion-tokens.dat";
    private const int SchemaVersion = 2;
    /// <summary>
    /// Prepared tokens expire 92 days after they are recorded; an expired record is dropped on the
    /// next read unless it is pending deletion.
    /// </summary>
    private static readonly TimeSpan PreparedTokenRetention = TimeSpan.FromDays(92);
    /// <summary>
    /// An accepted token's record lives one hour past the raw expiry the gateway supplies.
    /// </summary>
    private static readonly TimeSpan PhysicalPurgeGrace = TimeSpan.FromHours(1);
    private readonly string _filePath;
    private readonly IDiagnosticTokenProtector _protector;
    private readonly ILogger<DiagnosticDeletionTokenStore> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// A single slot serializes each read-modify-write, so concurrent callers cannot overwrite each
    /// other's changes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public event EventHandler? PendingDeletionAdded;
    public DiagnosticDeletionTokenStore(ILogger<DiagnosticDeletionTokenStore> logger)
        : this(Path.Combine(AppVariables.AppUserLocalStorageFolder, DefaultFileName),
            DpapiDiagnosticTokenProtector.Instance, logger, TimeProvider.System) { }

    internal DiagnosticDeletionTokenStore(
        string filePath,
        IDiagnosticTokenProtector protector,
        ILogger<DiagnosticDeletionTokenStore> logger,
        TimeProvider? timeProvider = null)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? throw new ArgumentException("A token-store path is required.", nameof(filePath)) : Path.GetFullPath(filePath);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// A new token gets a record expiring 92 days from now. An existing record can only be raised
    /// to pending, never lowered, and keeps its original timestamps.
    /// </summary>
    public async Task RecordPreparedAsync(string token, bool pendingDeletion, CancellationToken ct)
    {
        ValidateToken(token);
        var now = _timeProvider.GetUtcNow();
        var expires = now.Add(PreparedTokenRetention);
        await MutateAsync(records =>
        {
            var existing = records.FirstOrDefault(record => string.Equals(record.Token, token, StringComparison.Ordinal));
            if (existing is null)
            {
                records.Add(new TokenRecord(token, pendingDeletion, now.UtcTicks, expires.UtcTicks));
            }
            else if (pendingDeletion && !existing.PendingDeletion)
            {
                records[records.IndexOf(existing)] = existing with { PendingDeletion = true };
            }
        }, ct);

        // The check is on the argument, so the event fires even when the record was already
        // pending.
        if (pendingDeletion)
        {
            PendingDeletionAdded?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task RecordAcceptedAsync(string token, DateTimeOffset rawExpiresUtc, bool pendingDeletion, CancellationToken ct)
    {
        ValidateToken(token);
        // The offset must be exactly zero, so a value with a +02:00 offset is rejected even if it
        // names the same instant.
        if (rawExpiresUtc == default || rawExpiresUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A UTC raw-expiry timestamp is required.", nameof(rawExpiresUtc));
        }
        // For example, a raw expiry of 10:00 UTC gives a record expiry of 11:00 UTC.
        var acceptedExpiry = rawExpiresUtc.Add(PhysicalPurgeGrace);
        await MutateAsync(records =>
        {
            var existing = records.FirstOrDefault(record => string.Equals(record.Token, token, StringComparison.Ordinal));
            if (existing is null)
            {
                records.Add(new TokenRecord(token, pendingDeletion, _timeProvider.GetUtcNow().UtcTicks, acceptedExpiry.UtcTicks));
            }
            else
            {
                // The pending flag is combined with OR, so acceptance never clears a queued
                // deletion. The expiry is replaced by the accepted one, whether it is earlier or
                // later than the prepared one.
                records[records.IndexOf(existing)] = existing with
                {
                    PendingDeletion = existing.PendingDeletion || pendingDeletion,
                    ExpiresUtcTicks = acceptedExpiry.UtcTicks
                };
            }
        }, ct);

        if (pendingDeletion)
        {
            PendingDeletionAdded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Marks every stored record as pending. The event fires even if the store is empty.
    /// </summary>
    public async Task QueueAllForDeletionAsync(CancellationToken ct)
    {
        await MutateAsync(records =>
        {
            for (var i = 0; i < records.Count; i++)
            {
                records[i] = records[i] with { PendingDeletion = true };
            }
        }, ct);
        PendingDeletionAdded?.Invoke(this, EventArgs.Empty);
    }

    public async Task<IReadOnlyList<string>> GetPendingDeletionTokensAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // ReadAsync may rewrite the file while normalizing, which is why this read also holds
            // the gate.
            return (await ReadAsync(ct)).Where(record => record.PendingDeletion).Select(record => record.Token).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task MarkDeletedAsync(string token, CancellationToken ct)
    {
        ValidateToken(token);
        // Removes every record with this token. If none matches, the unchanged list is still
        // written back.
        return MutateAsync(records => records.RemoveAll(record => string.Equals(record.Token, token, StringComparison.Ordinal)), ct);
    }

    /// <summary>
    /// If the delegate throws, nothing is written. The gate is released on every path.
    /// </summary>
    private async Task MutateAsync(Action<List<TokenRecord>> mutate, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var records = await ReadAsync(ct);
            mutate(records);
            await WriteAsync(records, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file counts as an empty store. An unreadable or invalid file is logged and
    /// rethrown rather than replaced, so every later operation keeps failing until the file is
    /// dealt with.
    /// </summary>
    private async Task<List<TokenRecord>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }
        var encrypted = await File.ReadAllBytesAsync(_filePath, ct);
        byte[]? plaintext = null;
        try
        {
            plaintext = _protector.Unprotect(encrypted);
            var document = JsonSerializer.Deserialize<TokenDocument>(plaintext, JsonHelper.DefaultJsonSerializer);
            // Schema versions 1 and 2 are accepted; a version-1 document is marked for rewriting
            // as version 2.
            if (document is null || document.SchemaVersion is < 1 or > SchemaVersion)
            {
                throw new InvalidDataException("The diagnostic deletion-token store is invalid.");
            }
            var now = _timeProvider.GetUtcNow();
            var migrated = document.SchemaVersion != SchemaVersion;
            var records = new List<TokenRecord>(document.Tokens.Count);
            foreach (var record in document.Tokens)
            {
                ValidateToken(record.Token);
                var normalized = record;
                // Covers records whose timestamps are missing (zero) or inconsistent: each gets a
                // 92-day window starting now.
                if (record.CreatedUtcTicks <= 0 || record.ExpiresUtcTicks <= record.CreatedUtcTicks)
                {
                    normalized = record with
                    {
                        CreatedUtcTicks = now.UtcTicks,
                        ExpiresUtcTicks = now.Add(PreparedTokenRetention).UtcTicks
                    };
                    migrated = true;
                }
                // Pending records are kept past their expiry, so queued deletions survive until
                // MarkDeletedAsync removes them.
                if (!normalized.PendingDeletion && normalized.ExpiresUtcTicks <= now.UtcTicks)
                {
                    migrated = true;
                    continue;
                }
                records.Add(normalized);
            }

            // Keeps the first record for each token, compared ordinally. The count check also
            // flags records dropped as expired.
            records = [.. records.DistinctBy(record => record.Token, StringComparer.Ordinal)];
            if (records.Count != document.Tokens.Count)
            {
                migrated = true;
            }
            if (migrated)
            {
                // WriteAsync does not take the gate, so this rewrite can run while the caller
                // already holds it.
                await WriteAsync(records, ct);
            }
            return records;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The message and exception carry no token text.
            _logger.LogError(exception, "Unable to read the diagnostic deletion-token store.");
            throw;
        }
        finally
        {
            // Both buffers are zeroed whether the read succeeds or fails.
            CryptographicOperations.ZeroMemory(encrypted);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    private async Task WriteAsync(List<TokenRecord> records, CancellationToken ct)
    {
        var document = new TokenDocument(SchemaVersion, records);
        byte[] plaintext = [];
        byte[] encrypted = [];
        // The temporary file sits beside the target with a unique name, so the later Replace or
        // Move stays within one directory.
        var tempPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        string? previousPath = null;
        try
        {
            plaintext = JsonSerializer.SerializeToUtf8Bytes(document, JsonHelper.DefaultJsonSerializer);
            encrypted = _protector.Protect(plaintext);
            var directory = Path.GetDirectoryName(_filePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("The diagnostic token-store directory is invalid.");
            }
            Directory.CreateDirectory(directory);
            // CreateNew makes the open fail rather than reuse an existing file of the same name.
            await using var tempStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await tempStream.WriteAsync(encrypted, ct);
            await tempStream.FlushAsync(ct);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(encrypted);
        }

        if (File.Exists(_filePath))
        {
            previousPath = $"{_filePath}.{Guid.NewGuid():N}.previous";
            // Swaps the new content in and leaves the old encrypted content at the backup path,
            // which is deleted next.
            File.Replace(tempPath, _filePath, previousPath, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tempPath, _filePath);
        }

        if (previousPath is not null)
        {
            try
            {
                File.Delete(previousPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The leftover backup is still DPAPI-encrypted; the warning names neither the path
                // nor any token.
                _logger.LogWarning("The deletion-token recovery file could not be physically purged during this run.");
            }
        }
    }

    private static void ValidateToken(string token)
    {
        // A token must be non-blank and at most 128 characters long.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 128)
        {
            throw new ArgumentException("The opaque deletion token is invalid.", nameof(token));
        }
    }

    public void Dispose()
    {
        // Only the semaphore is released; later calls fail when they wait on it.
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed record TokenDocument(int SchemaVersion, List<TokenRecord> Tokens);
    /// <summary>
    /// The zero defaults apply to records deserialized without timestamps, which ReadAsync then
    /// normalizes.
    /// </summary>
    private sealed record TokenRecord(string Token, bool PendingDeletion, long CreatedUtcTicks = 0, long ExpiresUtcTicks = 0);
}
