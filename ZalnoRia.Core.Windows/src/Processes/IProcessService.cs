/*
 * Declares process operations: opening shell targets, starting or running process requests,
 * finding and waiting for processes by name pattern or executable path, and stopping them. Most
 * lookups, waits and stops come in both synchronous and Task-returning forms. Every stop takes a
 * ProcessStopMode and an optional grace period. Stop targets can be collected first with the
 * Get…StopTargets methods and then handed to StopTargetsAsync.
 */
namespace ZalnoRia.Core.Windows.Processes;

using ZalnoRia.Core;

public interface IProcessService
{
    void OpenShellTarget(string target);
    IReadOnlyList<ProcessStopTarget> GetExecutableStopTargets(string executablePath);
    IReadOnlyList<ProcessStopTarget> GetPackageStopTargets(string packageFamilyName);
    IReadOnlyList<ProcessStopTarget> GetStopTargets(string namePattern);
    /// <summary>
    /// Accepts the list returned by any Get…StopTargets method, so choosing targets and stopping
    /// them are separate steps.
    /// </summary>
    Task<ProcessStopResult> StopTargetsAsync(
        IReadOnlyList<ProcessStopTarget> targets,
        ProcessStopMode mode,
        TimeSpan? gracePeriod = null);
    Task<ProcessStopResult> StopPackageFamilyAsync(
        string packageFamilyName,
        ProcessStopMode mode,
        TimeSpan? gracePeriod = null);
    /// <summary>
    /// Unlike Run, returns a disposable session handle, so the caller owns it and must dispose it.
    /// </summary>
    IProcessSession Start(ProcessRequest request);
    ProcessResult Run(ProcessRequest request, CancellationToken cancellation = default);
    Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken cancellation = default);
    bool IsRunning(string namePattern);
    bool IsRunningExecutable(string executablePath);
    IReadOnlyList<IProcessSession> FindByName(string namePattern);
    string GetExecutablePath(string namePattern);
    ProcessResult WaitFor(
        string namePattern,
        TimeSpan? timeout = null,
        CancellationToken cancellation = default);
    Task<ProcessResult> WaitForAsync(
        string namePattern,
        TimeSpan? timeout = null,
        CancellationToken cancellation = default);
    ProcessStopResult Stop(string namePattern, ProcessStopMode mode, TimeSpan? gracePeriod = null);
    ProcessStopResult StopExecutable(
        string executablePath,
        ProcessStopMode mode,
        TimeSpan? gracePeriod = null);
    Task<ProcessStopResult> StopAsync(
        string namePattern,
        ProcessStopMode mode,
        TimeSpan? gracePeriod = null);
    Task<ProcessStopResult> StopExecutableAsync(
        string executablePath,
        ProcessStopMode mode,
        TimeSpan? gracePeriod = null);
}
