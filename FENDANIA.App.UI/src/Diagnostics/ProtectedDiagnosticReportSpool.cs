/*
 * Keeps a bounded, persistent queue of diagnostic reports. Each admitted report becomes one
 * protected file in a directory, and an in-memory dictionary mirrors the files under a key derived
 * from the report's content. TryAdmit either merges a repeat report into the existing entry,
 * updating its occurrence count and time range, or adds a new entry. In both cases the file is
 * written before the dictionary changes, so memory never lists an item whose write failed.
 * Construction reloads surviving files, discarding corrupt, mismatched, expired, duplicate or
 * over-limit ones. InMemoryDiagnosticReportSpool uses the same keying and merging without files,
 * locking, expiry or byte limits.
 */
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalnoRia.Core.Common.Json;
using Microsoft.Extensions.Logging;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Protects sanitized diagnostic payloads at rest with Windows DPAPI under the current user
/// profile.
/// </summary>
public sealed class ProtectedDiagnosticReportSpool : IDiagnosticReportSpool
{
    public const string DefaultDirectoryName = "diagnostic-report-spool";
    private const int SchemaVersion = 1;
    /// <summary>
    /// An item whose CreatedUtc is at or before now minus this span is deleted, both on load and
    /// before each admit or snapshot.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(90);

    private readonly string _directory;
    private readonly IDiagnosticTokenProtector _protector;
    private readonly ILogger<ProtectedDiagnosticReportSpool> _logger;
    private readonly int _capacity;
    private readonly long _maximumBytes;
    private readonly TimeProvider _timeProvider;
    private readonly IDiagnosticOperationalHealth _operationalHealth;
    /// <summary>
    /// Guards _items and the spool files. Public members and the load path take it, and private
    /// helpers expect it to be held already.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Each entry corresponds to one file at ItemPath(key).
    /// </summary>
    private readonly Dictionary<string, DiagnosticSpoolItem> _items = new(StringComparer.Ordinal);

    /// <summary>
    /// Defaults to at most 128 items and 32 MiB (33,554,432 bytes) of protected files.
    /// </summary>
    public ProtectedDiagnosticReportSpool(ILogger<ProtectedDiagnosticReportSpool> logger)
        : this(
            Path.Combine(AppVariables.AppUserLocalStorageFolder, DefaultDirectoryName),
            DpapiDiagnosticTokenProtector.Instance,
            logger,
            128,
            32L * 1024 * 1024)
    {
    }

    internal ProtectedDiagnosticReportSpool(
        string directory,
        IDiagnosticTokenProtector protector,
        ILogger<ProtectedDiagnosticReportSpool> logger,
        int capacity,
        long maximumBytes,
        TimeProvider? timeProvider = null,
        IDiagnosticOperationalHealth? operationalHealth = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 1);
        // Normalized to an absolute path so ItemPath results compare equal to Path.GetFullPath of
        // enumerated files during load.
        _directory = Path.GetFullPath(directory);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _capacity = capacity;
        _maximumBytes = maximumBytes;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _operationalHealth = operationalHealth ?? DiagnosticOperationalHealthMeter.Shared;
        // Runs last because loading uses the protector, the limits, the clock and the health
        // meter.
        LoadExisting();
    }

    /// <summary>
    /// Returns true when the report is stored durably; added is true only when a new key was
    /// stored. On failure nothing in memory changes, and item is either the unchanged existing
    /// entry (coalescing hit) or the rejected new item.
    /// </summary>
    public bool TryAdmit(
        DiagnosticReportRequest report,
        string deletionToken,
        out DiagnosticSpoolItem item,
        out bool added,
        bool allowCoalescing = true)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(deletionToken);

        lock (_sync)
        {
            // Expiring first frees capacity and bytes before the limits are checked, and prevents
            // merging into an expired entry.
            RemoveExpired();
            var key = allowCoalescing ? CreateCoalescingKey(report) : CreateUniqueKey(report);
            if (allowCoalescing && _items.TryGetValue(key, out var existing))
            {
                item = existing with { Report = Coalesce(existing.Report, report) };
                // Passing existing makes TryWrite discount the size of the file being overwritten.
                if (!TryWrite(item, existing))
                {
                    item = existing;
                    added = false;
                    return false;
                }

                _items[key] = item;
                added = false;
                return true;
            }

            item = new DiagnosticSpoolItem(key, report, deletionToken, _timeProvider.GetUtcNow().ToUniversalTime());
            // Capacity is checked before writing, so a full spool never creates a file. The byte
            // budget is checked inside TryWrite.
            if (_items.Count >= _capacity || !TryWrite(item, null))
            {
                added = false;
                return false;
            }

            _items.Add(key, item);
            added = true;
            return true;
        }
    }

    public IReadOnlyList<DiagnosticSpoolItem> Snapshot()
    {
        lock (_sync)
        {
            RemoveExpired();
            // Sorted oldest first, and the returned array is a copy that stays valid after the
            // lock is released.
            return _items.Values.OrderBy(static value => value.CreatedUtc).ToArray();
        }
    }

    public void Remove(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (_sync)
        {
            // An unknown key is ignored, and a file is deleted only for a tracked key.
            if (!_items.Remove(key))
            {
                return;
            }

            TryDelete(ItemPath(key));
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // The keys are copied before enumeration. Only files of tracked items are deleted.
            foreach (var key in _items.Keys.ToArray())
            {
                TryDelete(ItemPath(key));
            }

            _items.Clear();
        }
    }

    private void LoadExisting()
    {
        lock (_sync)
        {
            if (!Directory.Exists(_directory))
            {
                return;
            }

            // Valid items are collected first so the limits can be applied in creation order
            // rather than directory order.
            var loaded = new List<(DiagnosticSpoolItem Item, string Path, long Length)>();
            foreach (var file in Directory.EnumerateFiles(_directory, "*.dat"))
            {
                try
                {
                    var protectedBytes = File.ReadAllBytes(file);
                    byte[]? clear = null;
                    try
                    {
                        clear = _protector.Unprotect(protectedBytes);
                        var document = JsonSerializer.Deserialize<SpoolDocument>(clear, JsonHelper.DefaultJsonSerializer);
                        // Any failed check throws into the catch below, which deletes the file.
                        if (document is null
                            || document.SchemaVersion != SchemaVersion
                            || string.IsNullOrWhiteSpace(document.Item.Key)
                            || document.Item.Report.ReportId == Guid.Empty
                            || string.IsNullOrWhiteSpace(document.Item.DeletionToken))
                        {
                            throw new InvalidDataException("The diagnostic spool item is invalid.");
                        }

                        // File names are the hash of the key, so a file stored under any other
                        // name fails this check.
                        if (!string.Equals(Path.GetFullPath(file), ItemPath(document.Item.Key), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("The diagnostic spool item file name does not match its key.");
                        }

                        loaded.Add((document.Item, file, protectedBytes.LongLength));
                    }
                    finally
                    {
                        // Both buffers are zeroed whether validation succeeded or not.
                        CryptographicOperations.ZeroMemory(protectedBytes);
                        if (clear is not null)
                        {
                            CryptographicOperations.ZeroMemory(clear);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    using var _ = DiagnosticWorkScope.Enter();
                    _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
                    _logger.LogWarning(ex, "A corrupt protected diagnostic spool item was discarded.");
                    TryDelete(file);
                }
            }

            var expiredCutoff = _timeProvider.GetUtcNow().Subtract(Retention);
            long currentBytes = 0;
            // Ordering by creation time and then key makes the kept set deterministic, with older
            // items filling the capacity and byte budget first.
            foreach (var entry in loaded.OrderBy(static value => value.Item.CreatedUtc)
                .ThenBy(static value => value.Item.Key, StringComparer.Ordinal))
            {
                if (entry.Item.CreatedUtc <= expiredCutoff)
                {
                    TryDelete(entry.Path);
                    continue;
                }

                // Comparing against the remaining budget avoids overflowing a sum. Example: with a
                // limit of 100 and 70 bytes used, a 40-byte file gives 40 > 30, so it is
                // discarded.
                if (_items.Count >= _capacity
                    || entry.Length > _maximumBytes - currentBytes)
                {
                    using var _ = DiagnosticWorkScope.Enter();
                    _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
                    _logger.LogWarning("A protected diagnostic spool item exceeded the local spool limit and was discarded.");
                    TryDelete(entry.Path);
                    continue;
                }

                // A later file carrying an already loaded key is discarded, and the earlier one is
                // kept.
                if (!_items.TryAdd(entry.Item.Key, entry.Item))
                {
                    using var _ = DiagnosticWorkScope.Enter();
                    _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
                    _logger.LogWarning("A duplicate protected diagnostic spool item was discarded.");
                    TryDelete(entry.Path);
                    continue;
                }

                // Only kept files count toward the budget.
                currentBytes += entry.Length;
            }
        }
    }

    /// <summary>
    /// Serializes, protects and writes the item, returning false instead of throwing when the
    /// budget would be exceeded or any step fails. replacing is non-null when the file at the same
    /// path is being overwritten.
    /// </summary>
    private bool TryWrite(DiagnosticSpoolItem item, DiagnosticSpoolItem? replacing)
    {
        byte[]? clear = null;
        byte[]? protectedBytes = null;
        var path = ItemPath(item.Key);
        var temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_directory);
            var document = new SpoolDocument(SchemaVersion, item);
            clear = JsonSerializer.SerializeToUtf8Bytes(document, JsonHelper.DefaultJsonSerializer);
            protectedBytes = _protector.Protect(clear);
            // Example: with 1,000 bytes on disk, replacing a 200-byte file with a 300-byte one
            // gives 1,000 - 200 + 300 = 1,100, which is compared with the limit.
            var replacedBytes = replacing is not null && File.Exists(path)
                ? new FileInfo(path).Length
                : 0;
            if (CurrentBytes() - replacedBytes + protectedBytes.Length > _maximumBytes)
            {
                _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
                return false;
            }

            // Data is written and flushed to a temporary file first, so a failure during writing
            // leaves any existing file at path untouched.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            using var _ = DiagnosticWorkScope.Enter();
            _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
            _logger.LogWarning(ex, "A sanitized diagnostic report could not be admitted to the protected spool.");
            return false;
        }
        finally
        {
            if (clear is not null)
            {
                CryptographicOperations.ZeroMemory(clear);
            }

            if (protectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }

            // After a successful move the temporary file no longer exists, so this only cleans up
            // after a failed write.
            TryDelete(temporary);
        }
    }

    private void RemoveExpired()
    {
        var cutoff = _timeProvider.GetUtcNow().Subtract(Retention);
        // Matches are copied before removal so the dictionary is not modified while it is being
        // enumerated. The cutoff is inclusive.
        foreach (var expired in _items.Values.Where(value => value.CreatedUtc <= cutoff).ToArray())
        {
            _items.Remove(expired.Key);
            TryDelete(ItemPath(expired.Key));
        }
    }

    private long CurrentBytes()
    {
        if (!Directory.Exists(_directory))
        {
            return 0;
        }

        // Every .dat file in the directory counts, tracked or not.
        return Directory.EnumerateFiles(_directory, "*.dat").Sum(path => new FileInfo(path).Length);
    }

    /// <summary>
    /// The lowercase hex SHA-256 of the UTF-8 key gives a 64-character file name, whatever
    /// characters the key contains.
    /// </summary>
    private string ItemPath(string key) => Path.Combine(
        _directory,
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".dat");

    /// <summary>
    /// Swallows every exception so cleanup never fails the calling operation, and a missing file is
    /// a no-op.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reports that differ only in id, occurrence count, first and last times, and trail timestamps
    /// get the same key. Those fields are cleared before the report is serialized and hashed, and
    /// the fingerprint is prefixed to the hex hash.
    /// </summary>
    internal static string CreateCoalescingKey(DiagnosticReportRequest report)
    {
        var chronology = report.Trail
            .Select(static entry => entry with { TimestampUtc = default })
            .ToArray();
        var contentOnly = report with
        {
            ReportId = Guid.Empty,
            OccurrenceCount = 0,
            FirstOccurredUtc = default,
            LastOccurredUtc = default,
            Trail = chronology,
        };
        var contentBytes = JsonSerializer.SerializeToUtf8Bytes(contentOnly);
        return report.Fingerprint + ":" + Convert.ToHexString(SHA256.HashData(contentBytes));
    }

    /// <summary>
    /// Appending the id in 32-digit N format makes the key distinct for each report while keeping
    /// the coalescing prefix.
    /// </summary>
    private static string CreateUniqueKey(DiagnosticReportRequest report) =>
        CreateCoalescingKey(report) + ":" + report.ReportId.ToString("N");

    internal static DiagnosticReportRequest Coalesce(DiagnosticReportRequest existing, DiagnosticReportRequest occurrence)
    {
        // Counts below 1 are treated as 1, summed as a long and capped at 1,000,000. Example:
        // existing 0 and occurrence 3 give 1 + 3 = 4. All other fields come from existing.
        var count = (long)Math.Max(1, existing.OccurrenceCount) + Math.Max(1, occurrence.OccurrenceCount);
        return existing with
        {
            OccurrenceCount = (int)Math.Min(1_000_000L, count),
            FirstOccurredUtc = existing.FirstOccurredUtc <= occurrence.FirstOccurredUtc
                ? existing.FirstOccurredUtc
                : occurrence.FirstOccurredUtc,
            LastOccurredUtc = existing.LastOccurredUtc >= occurrence.LastOccurredUtc
                ? existing.LastOccurredUtc
                : occurrence.LastOccurredUtc,
        };
    }

    /// <summary>
    /// This envelope is written to each file, and load rejects any document whose version differs
    /// from SchemaVersion.
    /// </summary>
    private sealed record SpoolDocument(int SchemaVersion, DiagnosticSpoolItem Item);
}

/// <summary>
/// Creation times come from the system clock rather than a TimeProvider.
/// </summary>
internal sealed class InMemoryDiagnosticReportSpool : IDiagnosticReportSpool
{
    private readonly int _capacity;
    private readonly Dictionary<string, DiagnosticSpoolItem> _items = new(StringComparer.Ordinal);

    public InMemoryDiagnosticReportSpool(int capacity)
    {
        _capacity = capacity;
    }

    public bool TryAdmit(
        DiagnosticReportRequest report,
        string deletionToken,
        out DiagnosticSpoolItem item,
        out bool added,
        bool allowCoalescing = true)
    {
        var contentKey = ProtectedDiagnosticReportSpool.CreateCoalescingKey(report);
        // Same form as CreateUniqueKey.
        var key = allowCoalescing ? contentKey : contentKey + ":" + report.ReportId.ToString("N");
        // A coalescing hit succeeds even at capacity, since it adds no entry.
        if (allowCoalescing && _items.TryGetValue(key, out var existing))
        {
            item = existing with { Report = ProtectedDiagnosticReportSpool.Coalesce(existing.Report, report) };
            _items[key] = item;
            added = false;
            return true;
        }

        item = new DiagnosticSpoolItem(key, report, deletionToken, DateTimeOffset.UtcNow);
        if (_items.Count >= _capacity)
        {
            added = false;
            return false;
        }

        _items.Add(key, item);
        added = true;
        return true;
    }

    /// <summary>
    /// Returned in dictionary order, not sorted by creation time.
    /// </summary>
    public IReadOnlyList<DiagnosticSpoolItem> Snapshot() => _items.Values.ToArray();

    public void Remove(string key) => _items.Remove(key);

    public void Clear() => _items.Clear();
}
