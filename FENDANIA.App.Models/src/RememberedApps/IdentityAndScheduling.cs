using System;
using System.Diagnostics;
using System.Threading;

using ZalnoRia.InstalledApps;

namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// Everything needed to decide whether two witnessed installations of a
/// title are the same title — the identity that a record is remembered
/// under.
/// </summary>
public sealed class AppIdentity
{
    /// <summary>The display name of the application.</summary>
    public required string AppName { get; init; }

    /// <summary>Carried into the persisted record; not part of <see cref="Discriminator" />.</summary>
    public string? Publisher       { get; init; }

    /// <summary>
    /// Identity fields copied into the persisted record by AbsorbObserved; none of them feed
    /// Discriminator.
    /// </summary>
    public PlatformType Platform  { get; init; }
    public int          Language  { get; init; }
    public bool         IsPortable{ get; init; }
    public bool         IsCurrentUser { get; init; }
    public bool?        IsMsi     { get; init; }

    /// <summary>The package family name of a package-store application.</summary>
    public string? PackageFamilyName { get; init; }

    /// <summary>The uninstall registry key, the per-version identity of a win32 installation.</summary>
    public string? RegistryKey { get; init; }

    /// <summary>Not part of <see cref="Discriminator" />.</summary>
    public Guid? PackageUid    { get; init; }

    public string? InstallLocation { get; init; }

    /// <summary>
    /// The version-specific part of the identity, most specific first.
    /// <see langword="null" /> when no discriminator is available.
    /// </summary>
    public string? Discriminator
        => FirstNonEmpty(RegistryKey, PackageFamilyName, InstallLocation);

    /// <summary>
    /// Whitespace-only counts as empty, so a blank registry key falls through to the next candidate
    /// rather than becoming the discriminator.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) { return value; }
        }

        return null;
    }
}

/// <summary>
/// A write debounce, one second by default. Only the most recently
/// requested write runs once the delay has passed.
/// </summary>
public sealed class DebouncedWriteScheduler : IRememberedAppWriteScheduler, IDisposable
{
    private readonly TimeSpan _delay;
    private readonly Timer _timer;
    private readonly object _gate = new();

    private Action? _pending;
    private bool _disposed;

    public DebouncedWriteScheduler(TimeSpan? delay = null)
    {
        _delay = delay ?? TimeSpan.FromSeconds(1);
        // Created disarmed; RequestWrite arms it as a one-shot, and the callback runs on a
        // thread-pool thread through Complete.
        _timer = new Timer(_ => Complete(), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void RequestWrite(Action write)
    {
        lock (_gate)
        {
            // After disposal there is no timer to arm, so the write runs at once on the caller's
            // thread instead of being dropped.
            if (_disposed)
            {
                RunSafely(write);
                return;
            }

            // Replaces any earlier pending write, so only the last request runs; re-arming the
            // timer restarts the full delay each time.
            _pending = write;
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    public void Complete()
    {
        Action? pending;
        lock (_gate)
        {
            pending = _pending;
            _pending = null;
            // Disarms the timer when Complete is called directly, so a flushed write does not fire
            // a second, empty tick.
            if (!_disposed) { _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); }
        }

        // Runs outside the lock so a slow write cannot block RequestWrite callers.
        if (pending is not null) { RunSafely(pending); }
    }

    public void Dispose()
    {
        // Flushes the pending write before marking disposed, so a requested write is never lost on
        // shutdown.
        Complete();
        lock (_gate)
        {
            if (_disposed) { return; }
            _disposed = true;
        }

        _timer.Dispose();
    }

    private static void RunSafely(Action write)
    {
        try
        {
            write();
        }
        catch (Exception e)
        {
            // A failed write is logged and swallowed so a timer callback never throws on the
            // thread pool.
            Trace.WriteLine($"*** {nameof(DebouncedWriteScheduler)}: write failed.\n{e}");
        }
    }
}

/// <summary>Nothing is persisted; the remembered-apps rules exist only for the lifetime of the instance.</summary>
public sealed class InMemoryRememberedAppPersistence : IRememberedAppPersistence
{
    private RememberedAppsDocument? _document;

    public RememberedAppsDocument? Load()                       => _document;
    public void                    Save(RememberedAppsDocument document) => _document = document;
}

/// <summary>Writes straight through, synchronously.</summary>
public sealed class ImmediateWriteScheduler : IRememberedAppWriteScheduler
{
    public void RequestWrite(Action write) => write();
    public void Complete() { }
}
