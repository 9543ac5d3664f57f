using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ZalnoRia.Core.Windows.Registry;

/// <summary>
/// Watches one registry key (and its subtree) with RegNotifyChangeKeyValue on a background thread.
/// RegChanged fires once the key has been quiet for EventsDelay after a change; RegDeleted fires
/// when the key itself is gone, and watching stops.
/// </summary>
public sealed partial class RegistryMonitor : IDisposable
{
    private readonly string _keyPath;
    private readonly RegistryView _view;
    private readonly object _lock = new();
    private ManualResetEvent? _stopEvent;
    private Thread? _thread;
    private System.Threading.Timer? _delayTimer;

    public RegistryMonitor(string keyPath, RegistryView view)
    {
        _keyPath = keyPath ?? throw new ArgumentNullException(nameof(keyPath));
        _view = view;
    }

    public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;

    /// <summary>Quiet time after the last notification before RegChanged fires.</summary>
    public TimeSpan EventsDelay { get; set; } = TimeSpan.Zero;

    public event EventHandler? RegChanged;

    public event EventHandler? RegDeleted;

    public event ErrorEventHandler? Error;

    public void Start()
    {
        lock (_lock)
        {
            if (_thread != null)
                return;

            // The key is opened here so a missing key fails Start rather than the thread.
            var key = _keyPath.OpenRegKey(false, _view)
                ?? throw new ArgumentException($"Registry key not found: {_keyPath}");
            var stop = _stopEvent = new ManualResetEvent(false);
            _thread = new Thread(() => Monitor(key, stop)) { IsBackground = true, Name = "RegistryMonitor " + _keyPath };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_lock)
        {
            thread = _thread;
            _thread = null;
            _stopEvent?.Set();
            _delayTimer?.Dispose();
            _delayTimer = null;
        }

        if (thread != null && thread != Thread.CurrentThread)
            thread.Join();
    }

    public void Dispose()
    {
        Stop();
        _stopEvent?.Dispose();
    }

    private void Monitor(RegistryKey key, ManualResetEvent stop)
    {
        using (key)
        using (var changed = new AutoResetEvent(false))
        {
            try
            {
                while (true)
                {
                    var result = RegNotifyChangeKeyValue(key.Handle, true, (int)RegChangeNotifyFilter, changed.SafeWaitHandle, true);
                    if (result != 0)
                        throw new Win32Exception(result);

                    if (WaitHandle.WaitAny([changed, stop]) == 1)
                        return;

                    using var reopened = _keyPath.OpenRegKey(false, _view);
                    if (reopened is null)
                    {
                        RegDeleted?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    ScheduleChanged();
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new ErrorEventArgs(ex));
            }
        }
    }

    private void ScheduleChanged()
    {
        if (EventsDelay <= TimeSpan.Zero)
        {
            RegChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        lock (_lock)
        {
            // Each notification restarts the quiet window, so a burst of writes fires once.
            _delayTimer ??= new System.Threading.Timer(_ => RegChanged?.Invoke(this, EventArgs.Empty));
            _delayTimer.Change(EventsDelay, Timeout.InfiniteTimeSpan);
        }
    }

    [LibraryImport("advapi32.dll")]
    private static partial int RegNotifyChangeKeyValue(
        SafeRegistryHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        int notifyFilter,
        SafeWaitHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool asynchronous);
}
