/*
 * Runs a callback once after a delay using one reusable timer; scheduling again before it fires
 * replaces the callback and restarts the countdown.
 */
namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// System.Threading.Timer-based ISettleTimeSource for production use.
/// </summary>
internal sealed class TimerSettleTimeSource : ISettleTimeSource, IDisposable
{
  private readonly object _lock = new();
  private System.Threading.Timer? _timer;
  private System.Action? _callback;

  public void Schedule(TimeSpan delay, System.Action callback)
  {
    lock (_lock)
    {
      _callback = callback;
      // Created disabled, then reused; the delegate reads _callback when it fires, so the latest
      // stored callback runs.
      _timer ??= new System.Threading.Timer(_ => _callback?.Invoke(), null,
        System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
      // An infinite period makes each Schedule fire at most once.
      _timer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
    }
  }

  public void Dispose()
  {
    lock (_lock)
    {
      _timer?.Dispose();
      _timer = null;
    }
  }
}
