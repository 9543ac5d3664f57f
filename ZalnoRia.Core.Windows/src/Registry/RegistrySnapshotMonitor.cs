using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ZalnoRia.Core.Windows.Registry;

/// <summary>Root to watch: a registry subtree plus the bitness view to read it in.</summary>
public sealed class RegistryRootSpec
{
    public RegistryRootSpec(string path, RegistryView view = RegistryView.Default)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
        View = view;
    }

    public string Path { get; }
    public RegistryView View { get; }
}

/// <summary>
/// Monitors registry roots for changes and reports added / removed / modified keys per event.
/// <para>
/// <b>Detection:</b> uses <c>RegistryMonitor</c> (<c>RegNotifyChangeKeyValue</c> under the
/// hood), which only reports <i>that</i> something changed. After the settle delay the monitor
/// <b>re-enumerates the roots' subkeys</b> and diffs their last-write times against its held snapshot.
/// </para>
/// <para>
/// <b>Signal-only:</b> when <see cref="SignalOnly"/> is true the monitor skips the diff entirely. It only
/// emits <see cref="Dirty"/> (settled by the notify) for the caller to handle.
/// </para>
/// </summary>
public sealed class RegistrySnapshotMonitor : IDisposable
{
    private readonly IReadOnlyList<RegistryRootSpec> _roots;
    private readonly List<RegistryMonitor> _monitors = [];
    private readonly object _lock = new();
    /// <summary>
    /// Case-insensitive because registry key names are, so a rename that only changes case is
    /// neither added nor removed.
    /// </summary>
    private Dictionary<string, DateTime> _snapshot = new(StringComparer.OrdinalIgnoreCase);
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Quiet window after a change notification before the change event fires (passed to each
    /// monitor as its events delay), so the re-walk sees the completed change. Default 3 s.
    /// </summary>
    public TimeSpan SettleDelay { get; set; } = TimeSpan.FromSeconds(3);

    public RegistrySnapshotMonitor(IEnumerable<RegistryRootSpec> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        _roots = new List<RegistryRootSpec>(roots);
    }

    /// <summary>
    /// When true the monitor never walks/diffs/snapshots — it only raises <see cref="Dirty"/> on each
    /// (settled) change notification, leaving <see cref="Changed"/> never to fire. The caller owns the
    /// response. Default false (diffing behaviour).
    /// </summary>
    public bool SignalOnly { get; set; }

    /// <summary>Coalesced "something under a watched root changed" signal (signal-only path).</summary>
    public event EventHandler? Dirty;

    /// <summary>Diffed change set after a modification (settled). Empty change sets never fire.</summary>
    public event EventHandler<RegistryChangeSet>? Changed;

    public event EventHandler<Exception>? Error;

    /// <summary>Starts watching all roots. Idempotent; roots that fail to watch are skipped (and reported).</summary>
    public void Start()
    {
        lock (_lock)
        {
            // Start runs once; a second call, or a call after Dispose, does nothing and does not
            // re-capture the baseline.
            if (_started || _disposed)
                return;

            // Baseline snapshot — only needed when we walk/diff changes. Signal-only skips this.
            if (!SignalOnly)
                _snapshot = CaptureAll();
            // The flag is set before any monitor is created, so roots that fail here are never
            // retried by a later Start.
            _started = true;
        }

        // Monitors are created outside the lock so that Error handlers raised here cannot deadlock
        // against Recompute.
        foreach (var root in _roots)
        {
            RegistryMonitor monitor;
            try
            {
                monitor = new RegistryMonitor(root.Path, root.View)
                {
                    RegChangeNotifyFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value,
                    // New keys/values then settle before the event fires, so the reload sees them fully.
                    EventsDelay = SettleDelay
                };
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, ex);
                continue;
            }

            // RegDeleted fires when the monitored key is deleted.
            monitor.RegChanged += OnRootChanged;
            // Deletion of a watched root is handled like any change; its subkeys then show up as
            // removed in the diff.
            monitor.RegDeleted += OnRootChanged;
            monitor.Error += (_, e) => Error?.Invoke(this, e.GetException());

            try
            {
                monitor.Start();
                // Only monitors that started are kept, so Suspend, Resume and Dispose never touch
                // a failed one.
                _monitors.Add(monitor);
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, ex);
                monitor.Dispose();
            }
        }
    }

    /// <summary>
    /// Stops running <c>RegistryMonitor</c>s but keeps this instance (and its snapshot baseline), so a
    /// later <see cref="Resume"/> just re-arms watching instead of recreating from scratch.
    /// </summary>
    public void Suspend()
    {
        List<RegistryMonitor> current;
        lock (_lock)
        {
            if (_disposed || !_started)
                return;
            // The list is copied under the lock and Stop is called outside it, so a Stop that
            // blocks cannot hold up other callers.
            current = new List<RegistryMonitor>(_monitors);
        }
        foreach (var monitor in current)
        {
            try { monitor.Stop(); }
            catch (Exception ex) { Error?.Invoke(this, ex); }
        }
    }

    /// <summary>
    /// Re-arms a previously <see cref="Suspend"/>ed monitor. The snapshot baseline is left as it was
    /// when suspended (not re-captured); changes made in the meantime are reported once via
    /// <see cref="Changed"/>, or <see cref="Dirty"/> is raised in signal-only mode.
    /// </summary>
    public void Resume()
    {
        List<RegistryMonitor> current;
        lock (_lock)
        {
            if (_disposed || !_started)
                return;
            current = new List<RegistryMonitor>(_monitors);
        }
        foreach (var monitor in current)
        {
            // A failing monitor is reported and the rest are still restarted; the baseline diff
            // below still runs.
            try { monitor.Start(); }
            catch (Exception ex) { Error?.Invoke(this, ex); }
        }

        if (SignalOnly)
        {
            Dirty?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Compares against the snapshot held since before Suspend, so everything changed while
        // paused arrives as one change set.
        var recovery = Recompute();
        if (!recovery.IsEmpty)
            Changed?.Invoke(this, recovery);
    }

    /// <summary>
    /// Re-captures the snapshot and returns a diff, without relying on a monitor event.
    /// In signal-only mode this only raises <see cref="Dirty"/> and returns empty.
    /// </summary>
    public RegistryChangeSet Refresh()
    {
        if (SignalOnly)
        {
            Dirty?.Invoke(this, EventArgs.Empty);
            return RegistryChangeSet.Empty;
        }

        var changes = Recompute();
        if (!changes.IsEmpty)
            Changed?.Invoke(this, changes);
        return changes;
    }

    private void OnRootChanged(object? sender, EventArgs e)
    {
        try
        {
            // A failure in a handler or in the walk is routed to Error rather than escaping onto
            // the monitor's thread.
            if (SignalOnly)
            {
                Dirty?.Invoke(this, EventArgs.Empty);
                return;
            }

            var changes = Recompute();
            if (!changes.IsEmpty)
                Changed?.Invoke(this, changes);
        }
        catch (Exception ex)
        {
            Error?.Invoke(this, ex);
        }
    }

    /// <summary>Re-walks every root and diffs against (and replaces) the held snapshot.</summary>
    private RegistryChangeSet Recompute()
    {
        lock (_lock)
        {
            // After Dispose no walk happens and the snapshot is left alone.
            if (_disposed)
                return RegistryChangeSet.Empty;
            // Capture and replace happen under one lock so that two concurrent notifications
            // cannot both diff against the same old snapshot.
            var fresh = CaptureAll();
            var changes = RegistrySnapshotDiff.Diff(_snapshot, fresh);
            _snapshot = fresh;
            return changes;
        }
    }

    private Dictionary<string, DateTime> CaptureAll() =>
        CaptureSnapshot(_roots, ex => Error?.Invoke(this, ex));

    /// <summary>
    /// Walks <paramref name="roots"/> and maps every direct subkey of each root to its LastWriteTime.
    /// Subkeys are enumerated via <c>RegEnumKeyEx</c>, which also yields each key's last-write time.
    /// A missing root just contributes nothing. <paramref name="onError"/> receives per-root failures.
    /// </summary>
    public static Dictionary<string, DateTime> CaptureSnapshot(
        IEnumerable<RegistryRootSpec> roots, Action<Exception>? onError = null)
    {
        var into = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            // A failing root is reported and skipped, so its keys look removed in the next diff
            // rather than stopping the whole capture.
            try { CaptureRoot(root, into); }
            catch (Exception ex) { onError?.Invoke(ex); }
        }
        return into;
    }

    // 234 = more data, 259 = no more items (winerror.h).
    private const int ErrorSuccess = 0;
    private const int ErrorMoreData = 234;
    private const int ErrorNoMoreItems = 259;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegEnumKeyEx(SafeRegistryHandle hKey,
        uint dwIndex, StringBuilder lpName, ref uint lpcchName,
        nint lpReserved, StringBuilder? lpClass, nint lpcchClass,
        out long lpftLastWriteTime);

    private static void CaptureRoot(RegistryRootSpec root, Dictionary<string, DateTime> into)
    {
        using var rootKey = RegistryKeyExtensions.OpenRegKey(root.Path, false, root.View);
        if (rootKey is null) return; // absent root: nothing to snapshot

        var rootName = rootKey.Name;
        var handle = rootKey.Handle;
        var nameBuf = new StringBuilder(256);
        uint index = 0;

        while (true)
        {
            nameBuf.Clear();
            // The length passed in is the buffer size in characters; on success the call
            // overwrites it with the name length.
            var nameLen = (uint)nameBuf.Capacity;
            var r = RegEnumKeyEx(handle, index, nameBuf, ref nameLen,
                IntPtr.Zero, null, IntPtr.Zero, out var fileTime);
            if (r == ErrorNoMoreItems) break;
            // Doubles the buffer and retries the same index, e.g. 256 becomes 512 characters.
            if (r == ErrorMoreData) { nameBuf.EnsureCapacity(nameBuf.Capacity * 2); continue; }
            if (r != ErrorSuccess)
                throw new Win32Exception(r, $"RegEnumKeyEx failed enumerating '{rootName}' at index {index}.");

            var subName = nameBuf.ToString();
            // The key's full name plus the subkey name keeps entries from different roots distinct
            // in the shared map.
            var childFull = rootName + "\\" + subName;
            DateTime writeUtc;
            // An out-of-range file time is stored as DateTime.MinValue, so the key is still
            // tracked.
            try { writeUtc = DateTime.FromFileTimeUtc(fileTime); }
            catch (ArgumentOutOfRangeException) { writeUtc = DateTime.MinValue; }
            into[childFull] = writeUtc;
            index++;
        }
    }

    public void Dispose()
    {
        List<RegistryMonitor> current;
        lock (_lock)
        {
            if (_disposed)
                return;
            // Set under the lock so that a Recompute running at the same time returns empty
            // instead of walking.
            _disposed = true;
            current = new List<RegistryMonitor>(_monitors);
            _monitors.Clear();
        }
        foreach (var monitor in current)
        {
            monitor.RegChanged -= OnRootChanged;
            monitor.RegDeleted -= OnRootChanged;
            // Teardown errors are swallowed so that the remaining monitors still get disposed.
            try { monitor.Dispose(); } catch { /* teardown */ }
        }
    }
}
