namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// Handle for one launched process, obtained from <see cref="IProcessService.Start"/>.
/// </summary>
public interface IProcessSession : IDisposable
{
    int Id { get; }
    string Name { get; }
    bool HasExited { get; }
    /// <summary>
    /// The handle is nint so it keeps pointer width in both 32-bit and 64-bit processes.
    /// </summary>
    nint MainWindowHandle { get; }

    ProcessResult Result { get; }

    ProcessResult WaitForExit(CancellationToken cancellation = default);
    Task<ProcessResult> WaitForExitAsync(CancellationToken cancellation = default);
    Task<bool> WaitForInputIdleAsync(TimeSpan timeout, CancellationToken cancellation = default);
}
