/*
 * Times a span of wall-clock time from construction or Start until Stop or Dispose. Unless Silent
 * is set, it logs a start line and a duration line through the optional ILogger.
 * GetDurationElapsedText picks the unit scale from the size of the span. TotalTime is set only by
 * Stop, so TotalDuration reads zero until then, while DurationElapsed gives the running time at
 * any moment.
 */
using Microsoft.Extensions.Logging;

namespace ZalnoRia.Core;

public class StopClock : IDisposable
{
    private bool _isDisposed;
    private readonly ILogger? _logger;

    public StopClock() : this(string.Empty) { }

    public LogLevel LogLevel { get; set; } = LogLevel.Debug;

    public StopClock(
        string description, 
        ILogger? logger = null,
        bool silent = false)
    {
        Description = description;
        _logger = logger;
        Silent = silent;
        StartTime = DateTime.Now;
        // This runs before any object initializer, so the start message always goes out at Debug
        // even if LogLevel is set in an initializer.
        if (!silent) WriteMessage(StartDescription);
    }

    public string Description { get; }

    public bool Silent { get; }

    public DateTime StartTime { get; private set; }
    public TimeSpan TotalTime { get; private set; }

    public string StartDescription =>
        StartTime.ToDateAndTimeMillisecString() + " - " + Description + " Started";
    public string TotalDuration => Description + " Duration: " +
                                   GetDurationElapsedText(TotalTime.Duration());

    public string TotalDurationElapsed =>
        Description + " Duration: " + DurationElapsedText;

    public TimeSpan DurationElapsed => (DateTime.Now - StartTime).Duration();
    private string DurationElapsedText => GetDurationElapsedText(DurationElapsed);

    /// <summary>
    /// Seconds is an integer component, so 90 seconds falls in the minutes branch and gives "1 min
    /// 30.000 sec", while 0.5 seconds gives "500 ms".
    /// </summary>
    public static string GetDurationElapsedText(TimeSpan duration)
    {
        if (duration.TotalSeconds < 1)
            return $"{duration.TotalMilliseconds:0} ms";
        if (duration.TotalMinutes < 1)
            return $"{duration.TotalSeconds:0.000} sec";

        if (duration.TotalHours < 1)
            return $"{duration.Minutes} min {duration.Seconds:0.000} sec";

        if (duration.TotalDays < 1)
            return $"{duration.Hours} h {duration.Minutes} min " +
                   $"{duration.Seconds} sec";

        return $"{duration.Days} d {duration.Hours} h {duration.Minutes} min";
    }

    public string DurationDescription =>
        $"{TotalTime.Duration()} - {Description}";

    /// <summary>
    /// This is required when using the "using" statement.
    /// </summary>
    public void Dispose()
    {
        // Without this guard, a second Dispose would stop the clock again and log another
        // duration.
        if (_isDisposed) return;
        _isDisposed = true;

        Stop();

        GC.SuppressFinalize(this);
    }

    public void Start()
    {
        StartTime = DateTime.Now;
    }

    public void Stop()
    {
        TotalTime = DateTime.Now - StartTime;
        if (!Silent) WriteMessage(TotalDuration);
    }

    private void WriteMessage(string message)
    {
        if (_logger != null)
            _logger.Log(LogLevel, "{Message}", message);
    }
}
