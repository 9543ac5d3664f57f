namespace ZalnoRia.Core;

/// <summary>Graceful asks the process to close its windows; Forceful terminates it.</summary>
public enum ProcessStopMode
{
    Graceful,
    Forceful,
}

/// <summary>
/// One running process picked for stopping. The start time tells it apart from a later process
/// that reuses its id.
/// </summary>
public sealed record ProcessStopTarget(int ProcessId, string ProcessName, string? ExecutablePath, DateTime? StartTime);

/// <summary>
/// Outcome of stopping a set of targets: how many matched, stopped, had already exited or were
/// skipped, and the ones the caller's rights could not stop.
/// </summary>
public sealed record ProcessStopResult(
    int Matched,
    int Stopped,
    int AlreadyExited,
    int Skipped,
    IReadOnlyList<ProcessStopTarget> AccessDenied)
{
    public bool NothingMatched => Matched == 0;

    /// <summary>Every matched process is gone, stopped here or exited on its own.</summary>
    public bool AllStopped => Matched > 0 && Stopped + AlreadyExited >= Matched;
}
