/*
 * Keeps a bounded, thread-safe, first-in-first-out buffer of recent structured log entries that
 * can be read back as a copied snapshot.
 */
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Logging;

public sealed record StructuredEventTrailEntry(
    DateTimeOffset TimestampUtc,
    string Category,
    LogLevel Level,
    EventId EventId,
    string MessageTemplate,
    IReadOnlyDictionary<string, string> Properties,
    string? ExceptionType);

public sealed class RecentStructuredEventTrail : IRecentStructuredEventTrail
{
    private readonly Queue<StructuredEventTrailEntry> _entries;
    private readonly object _sync = new();

    public RecentStructuredEventTrail(int capacity = 200)
    {
        // Capacity must be at least 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
        _entries = new Queue<StructuredEventTrailEntry>(capacity);
    }

    public int Capacity { get; }

    public IReadOnlyList<StructuredEventTrailEntry> Snapshot()
    {
        lock (_sync)
        {
            // The copy is taken under the lock, so readers never see a queue that is being
            // changed.
            return Array.AsReadOnly(_entries.ToArray());
        }
    }

    internal void Add(StructuredEventTrailEntry entry)
    {
        lock (_sync)
        {
            // At capacity, the oldest entry is dropped first. With the default 200 entries, the
            // count stays at 200 after each add.
            while (_entries.Count >= Capacity)
            {
                _entries.Dequeue();
            }

            _entries.Enqueue(entry);
        }
    }
}
