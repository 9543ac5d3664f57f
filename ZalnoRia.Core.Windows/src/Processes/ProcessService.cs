using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ZalnoRia.Core.Windows.Helpers;

namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// Starts, finds and stops processes on Windows. Launches follow <see cref="ProcessLaunchMechanismResolver"/>:
/// a plain start, the runas verb for elevation, or the desktop shell's token to start as the
/// interactive user from an elevated process.
/// </summary>
public sealed partial class ProcessService(IElevationContext elevation) : IProcessService
{
    private const int ErrorFileNotFound = 2;
    private const int ErrorAccessDenied = 5;
    private const int ErrorCancelled = 1223;
    private const uint ProcessTerminate = 0x0001;
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private static readonly TimeSpan DefaultGracePeriod = TimeSpan.FromSeconds(5);

    public ProcessService() : this(new WindowsElevationContext())
    {
    }

    public void OpenShellTarget(string target) => ShellHelper.OpenFile(target);

    public IReadOnlyList<ProcessStopTarget> GetExecutableStopTargets(string executablePath)
    {
        var fullPath = Path.GetFullPath(executablePath);
        return FindTargets(process => string.Equals(QueryExecutablePath(process.Id), fullPath, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<ProcessStopTarget> GetPackageStopTargets(string packageFamilyName)
        => FindTargets(process => string.Equals(
            QueryPackageFamilyName(process.Id), packageFamilyName, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<ProcessStopTarget> GetStopTargets(string namePattern)
        => FindTargets(process => ProcessNamePattern.Matches(namePattern, process.ProcessName));

    public async Task<ProcessStopResult> StopTargetsAsync(
        IReadOnlyList<ProcessStopTarget> targets,
        ProcessStopMode mode,
        TimeSpan? gracePeriod = null)
    {
        int stopped = 0, alreadyExited = 0, skipped = 0;
        var accessDenied = new List<ProcessStopTarget>();
        foreach (var target in targets)
        {
            using var process = OpenTarget(target);
            if (process is null)
            {
                alreadyExited++;
                continue;
            }

            // Without the right to terminate it, neither mode can be relied on: an elevated
            // process also ignores a lower process's close request.
            if (!CanOpen(target.ProcessId, ProcessTerminate, out var error) && error == ErrorAccessDenied)
            {
                accessDenied.Add(target);
                continue;
            }

            try
            {
                if (mode == ProcessStopMode.Forceful)
                    process.Kill(entireProcessTree: true);
                else if (!process.CloseMainWindow())
                {
                    skipped++;
                    continue;
                }

                if (await WaitForExitAsync(process, gracePeriod ?? DefaultGracePeriod))
                    stopped++;
                else
                    skipped++;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorAccessDenied)
            {
                accessDenied.Add(target);
            }
            catch (InvalidOperationException)
            {
                alreadyExited++;
            }
        }

        return new ProcessStopResult(targets.Count, stopped, alreadyExited, skipped, accessDenied);
    }

    public Task<ProcessStopResult> StopPackageFamilyAsync(string packageFamilyName, ProcessStopMode mode, TimeSpan? gracePeriod = null)
        => StopTargetsAsync(GetPackageStopTargets(packageFamilyName), mode, gracePeriod);

    public IProcessSession Start(ProcessRequest request)
    {
        try
        {
            var mechanism = ProcessLaunchMechanismResolver.Resolve(request.RunAs, elevation.IsElevated);
            var process = mechanism == ProcessLaunchMechanism.ShellUserToken
                ? StartWithShellToken(request)
                : Process.Start(new ProcessStartInfo(request.FileName, request.Arguments ?? string.Empty)
                {
                    UseShellExecute = request.Target == ProcessLaunchTarget.Shell || mechanism == ProcessLaunchMechanism.RunAsVerb,
                    Verb = mechanism == ProcessLaunchMechanism.RunAsVerb ? "runas" : string.Empty,
                    WorkingDirectory = request.WorkingDirectory ?? string.Empty,
                    CreateNoWindow = request.CreateNoWindow,
                });
            // A shell launch that hands the file to a running program returns no process.
            return new ProcessSession(process, process is null ? ProcessResult.Exited(0) : null);
        }
        catch (Win32Exception ex)
        {
            return new ProcessSession(null, ex.NativeErrorCode switch
            {
                ErrorCancelled => ProcessResult.ElevationDeclined(),
                ErrorFileNotFound => ProcessResult.NotFound(),
                _ => ProcessResult.StartFailed(),
            });
        }
    }

    public ProcessResult Run(ProcessRequest request, CancellationToken cancellation = default)
        => RunAsync(request, cancellation).GetAwaiter().GetResult();

    public async Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken cancellation = default)
    {
        using var session = Start(request);
        return await WaitAsync(session, request.WaitTimeout, cancellation);
    }

    public bool IsRunning(string namePattern) => GetStopTargets(namePattern).Count > 0;

    public bool IsRunningExecutable(string executablePath) => GetExecutableStopTargets(executablePath).Count > 0;

    public IReadOnlyList<IProcessSession> FindByName(string namePattern)
        => Process.GetProcesses()
            .Where(process => Keep(process, ProcessNamePattern.Matches(namePattern, process.ProcessName)))
            .Select(process => (IProcessSession)new ProcessSession(process, null))
            .ToList();

    public string GetExecutablePath(string namePattern)
        => GetStopTargets(namePattern).Select(target => target.ExecutablePath).FirstOrDefault(path => path != null) ?? string.Empty;

    public ProcessResult WaitFor(string namePattern, TimeSpan? timeout = null, CancellationToken cancellation = default)
        => WaitForAsync(namePattern, timeout, cancellation).GetAwaiter().GetResult();

    public async Task<ProcessResult> WaitForAsync(string namePattern, TimeSpan? timeout = null, CancellationToken cancellation = default)
    {
        var sessions = FindByName(namePattern);
        try
        {
            return sessions.Count == 0
                ? ProcessResult.NotFound()
                : await WaitAsync(sessions[0], timeout, cancellation);
        }
        finally
        {
            foreach (var session in sessions)
                session.Dispose();
        }
    }

    public ProcessStopResult Stop(string namePattern, ProcessStopMode mode, TimeSpan? gracePeriod = null)
        => StopAsync(namePattern, mode, gracePeriod).GetAwaiter().GetResult();

    public ProcessStopResult StopExecutable(string executablePath, ProcessStopMode mode, TimeSpan? gracePeriod = null)
        => StopExecutableAsync(executablePath, mode, gracePeriod).GetAwaiter().GetResult();

    public Task<ProcessStopResult> StopAsync(string namePattern, ProcessStopMode mode, TimeSpan? gracePeriod = null)
        => StopTargetsAsync(GetStopTargets(namePattern), mode, gracePeriod);

    public Task<ProcessStopResult> StopExecutableAsync(string executablePath, ProcessStopMode mode, TimeSpan? gracePeriod = null)
        => StopTargetsAsync(GetExecutableStopTargets(executablePath), mode, gracePeriod);

    private static async Task<ProcessResult> WaitAsync(IProcessSession session, TimeSpan? timeout, CancellationToken cancellation)
    {
        if (session.Result.Outcome != ProcessOutcome.Running || timeout is null)
            return session.Result.Outcome == ProcessOutcome.Running ? await session.WaitForExitAsync(cancellation) : session.Result;

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeoutSource.CancelAfter(timeout.Value);
        try
        {
            return await session.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return ProcessResult.TimedOut(session.Id);
        }
    }

    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
    {
        using var timeoutSource = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private static List<ProcessStopTarget> FindTargets(Func<Process, bool> matches)
    {
        var targets = new List<ProcessStopTarget>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id != Environment.ProcessId && matches(process))
                        targets.Add(new ProcessStopTarget(process.Id, process.ProcessName, QueryExecutablePath(process.Id), StartTime(process)));
                }
                catch (InvalidOperationException)
                {
                    // exited while being looked at
                }
            }
        }

        return targets;
    }

    private static bool Keep(Process process, bool matches)
    {
        if (!matches)
            process.Dispose();
        return matches;
    }

    /// <summary>The target's process, or null when it has exited or its id now belongs to another process.</summary>
    private static Process? OpenTarget(ProcessStopTarget target)
    {
        try
        {
            var process = Process.GetProcessById(target.ProcessId);
            if (target.StartTime is null || StartTime(process) is not { } started || started == target.StartTime)
                return process;
            process.Dispose();
        }
        catch (ArgumentException)
        {
            // no process with that id
        }

        return null;
    }

    private static DateTime? StartTime(Process process)
    {
        try
        {
            return process.StartTime;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    private static bool CanOpen(int processId, uint access, out int error)
    {
        using var handle = OpenProcess(access, false, processId);
        error = handle.IsInvalid ? Marshal.GetLastPInvokeError() : 0;
        return !handle.IsInvalid;
    }

    private static string? QueryExecutablePath(int processId)
    {
        using var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle.IsInvalid)
            return null;

        var buffer = new char[32768];
        var length = buffer.Length;
        return QueryFullProcessImageName(handle, 0, buffer, ref length) ? new string(buffer, 0, length) : null;
    }

    private static string? QueryPackageFamilyName(int processId)
    {
        using var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle.IsInvalid)
            return null;

        var buffer = new char[256];
        var length = (uint)buffer.Length;
        // Non-zero (APPMODEL_ERROR_NO_PACKAGE) for processes that aren't packaged.
        return GetPackageFamilyName(handle, ref length, buffer) == 0 ? new string(buffer, 0, (int)length - 1) : null;
    }

    /// <summary>
    /// Starts the request with a primary token duplicated from the desktop shell's process, so an
    /// elevated caller launches it as the interactive user.
    /// </summary>
    private static Process StartWithShellToken(ProcessRequest request)
    {
        _ = GetWindowThreadProcessId(GetShellWindow(), out var shellProcessId);
        using var shellProcess = OpenProcess(ProcessQueryInformation, false, (int)shellProcessId);
        if (shellProcess.IsInvalid || !OpenProcessToken(shellProcess, TokenDuplicate, out var shellToken))
            throw new Win32Exception();

        using (shellToken)
        {
            if (!DuplicateTokenEx(shellToken, TokenPrimaryAccess, 0, SecurityImpersonation, TokenPrimary, out var primaryToken))
                throw new Win32Exception();

            using (primaryToken)
            {
                var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
                var commandLine = $"\"{request.FileName}\" {request.Arguments}".TrimEnd();
                if (!CreateProcessWithTokenW(primaryToken, 0, null, commandLine, request.CreateNoWindow ? CreateNoWindowFlag : 0,
                        0, request.WorkingDirectory, ref startup, out var information))
                    throw new Win32Exception();

                CloseHandle(information.hThread);
                CloseHandle(information.hProcess);
                return Process.GetProcessById(information.dwProcessId);
            }
        }
    }

    private const uint TokenDuplicate = 0x0002;
    private const uint TokenPrimaryAccess = 0x0001 | 0x0002 | 0x0008 | 0x0080 | 0x0100; // assign primary, duplicate, query, adjust default, adjust session
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateNoWindowFlag = 0x08000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public nint lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial SafeProcessHandle OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, [Out] char[] exeName, ref int size);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int GetPackageFamilyName(SafeProcessHandle process, ref uint length, [Out] char[] packageFamilyName);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    [LibraryImport("user32.dll")]
    private static partial nint GetShellWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DuplicateTokenEx(SafeAccessTokenHandle existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, uint logonFlags, string? applicationName,
        string commandLine, uint creationFlags, nint environment, string? currentDirectory, ref StartupInfo startupInfo,
        out ProcessInformation processInformation);
}
