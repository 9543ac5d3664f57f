using System.Diagnostics;

namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// One started or found process; a launch that failed carries its failed result and no process.
/// </summary>
internal sealed class ProcessSession(Process? process, ProcessResult? failure) : IProcessSession
{
    public int Id => process?.Id ?? 0;

    public string Name => process?.ProcessName ?? string.Empty;

    public bool HasExited => process?.HasExited ?? true;

    public nint MainWindowHandle => process?.MainWindowHandle ?? 0;

    public ProcessResult Result => failure
        ?? (process!.HasExited ? ProcessResult.Exited(process.ExitCode, process.Id) : ProcessResult.Running(process.Id));

    public ProcessResult WaitForExit(CancellationToken cancellation = default)
        => WaitForExitAsync(cancellation).GetAwaiter().GetResult();

    public async Task<ProcessResult> WaitForExitAsync(CancellationToken cancellation = default)
    {
        if (process != null)
            await process.WaitForExitAsync(cancellation);
        return Result;
    }

    public Task<bool> WaitForInputIdleAsync(TimeSpan timeout, CancellationToken cancellation = default)
        => Task.Run(() => process != null && !process.HasExited && process.WaitForInputIdle(timeout), cancellation);

    public void Dispose() => process?.Dispose();
}
