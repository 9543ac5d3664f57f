// Stand-in for the elevated privileged host, which is not in the first commit. It serves one session on
// its named pipe: each connection gets a challenge, must prove the session for the client process the
// session is bound to, and then sends one envelope. A process stop by id it does plainly; every other
// operation it answers Unsupported, rather than pretending to run it. It exits after one request when
// its lifetime is Request, on a release, or once the client it serves has exited.
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using FENDANIA.PrivilegedOperations;
using ZalnoRia.Core;

namespace QuickInstaller.PrivilegedHost;

public sealed class PrivilegedHostStandIn(PrivilegedHostStartArguments start)
{
    /// <summary>Each connection is answered promptly by the client, so one that stalls is dropped.</summary>
    private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(5);

    private readonly CancellationTokenSource _stop = new();
    private int _clientProcessId = start.ClientProcessId;

    public async Task RunAsync()
    {
        var watch = WatchClientAsync();
        var connections = new List<Task>();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var pipe = CreatePipe();
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    await pipe.DisposeAsync();
                    break;
                }

                connections.Add(ServeAsync(pipe));
            }
        }
        finally
        {
            _stop.Cancel();
            await Task.WhenAll(connections);
            await watch;
        }
    }

    /// <summary>
    /// On Windows only administrators and SYSTEM have full control, so the pipe is theirs; an interactive
    /// user may connect and is served once it proves the session. Elsewhere the pipe is a socket kept to
    /// the current user.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(
                start.PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                security);
        }

        return new NamedPipeServerStream(
            start.PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var connection = pipe;
        using var timeout = new CancellationTokenSource(ConnectionTimeout);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(32);
            await PrivilegedHostWire.WriteAsync(
                pipe,
                new PrivilegedHostEnvelope(Challenge: new PrivilegedHostChallenge(nonce, Environment.ProcessId)),
                timeout.Token);
            var handshake = Verify((await PrivilegedHostWire.ReadAsync(pipe, timeout.Token)).Handshake, nonce);
            await PrivilegedHostWire.WriteAsync(
                pipe,
                new PrivilegedHostEnvelope(
                    HandshakeAcknowledgement: new PrivilegedHandshakeAcknowledgement(handshake.IsValid, handshake.Error)),
                timeout.Token);
            if (!handshake.IsValid)
            {
                return;
            }

            PrivilegedHostEnvelope message;
            try
            {
                message = await PrivilegedHostWire.ReadAsync(pipe, timeout.Token);
            }
            catch (PrivilegedWireException exception) when (exception.Failure == PrivilegedWireFailure.Truncated)
            {
                // A probe closes after the handshake.
                return;
            }

            if (message.Release)
            {
                _stop.Cancel();
            }
            else if (message.Transfer is { } transfer)
            {
                await PrivilegedHostWire.WriteAsync(
                    pipe,
                    new PrivilegedHostEnvelope(TransferAcknowledgement: Transfer(transfer, nonce)),
                    timeout.Token);
            }
            else if (message.Request is { } request)
            {
                try
                {
                    await PrivilegedHostWire.WriteAsync(
                        pipe,
                        new PrivilegedHostEnvelope(Result: Execute(request)),
                        timeout.Token);
                }
                finally
                {
                    if (start.Lifetime == PrivilegedHostLifetime.Request)
                    {
                        _stop.Cancel();
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
            Console.Error.WriteLine($"Privileged host connection dropped: {exception.Message}");
        }
    }

    /// <summary>
    /// The session is bound to one client process at a time: the one that started the host, or the one it
    /// was transferred to.
    /// </summary>
    private PrivilegedHandshakeResult Verify(PrivilegedSessionHandshake? handshake, byte[] nonce)
    {
        if (handshake is null)
            return PrivilegedHandshakeResult.Invalid("A handshake was expected.");
        if (handshake.SessionId != start.Session.SessionId)
            return PrivilegedHandshakeResult.Invalid("The session is not this host's.");
        if (handshake.ClientProcessId != Volatile.Read(ref _clientProcessId))
            return PrivilegedHandshakeResult.Invalid("The session belongs to another process.");
        if (!PrivilegedHostWire.IsValidProof(start.Session, nonce, handshake.ClientProcessId, handshake.Proof))
            return PrivilegedHandshakeResult.Invalid("The session proof is wrong.");
        return new PrivilegedHandshakeResult(true, null, start.Session);
    }

    private PrivilegedSessionTransferAcknowledgement Transfer(PrivilegedSessionTransfer transfer, byte[] nonce)
    {
        if (transfer.SessionId != start.Session.SessionId
            || !PrivilegedHostWire.IsValidProof(start.Session, nonce, transfer.ReplacementProcessId, transfer.Proof))
            return new PrivilegedSessionTransferAcknowledgement(false, "The transfer is not proven for this session.");
        if (!IsRunning(transfer.ReplacementProcessId))
            return new PrivilegedSessionTransferAcknowledgement(false, "The replacement process is not running.");

        Volatile.Write(ref _clientProcessId, transfer.ReplacementProcessId);
        return new PrivilegedSessionTransferAcknowledgement(true);
    }

    private static PrivilegedExecutionResult Execute(PrivilegedOperationRequest request)
    {
        if (!Enum.IsDefined(request.OperationKind))
            return new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Rejected, null, "The operation is unknown.");
        if (request.OperationKind != PrivilegedOperationKind.StopOwnedProcesses)
        {
            return new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Unsupported,
                null,
                $"The privileged host stand-in does not run {request.OperationKind}.");
        }

        if (request.ProcessStop is not { Targets.Count: > 0 } stop || !Enum.IsDefined(stop.Mode))
        {
            return new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Rejected,
                null,
                "A process stop needs its targets and a defined mode.");
        }

        return new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Succeeded, 0)
        {
            ProcessStops = stop.Targets
                .Select(target => new ElevatedProcessStopResult(target, Stop(target, stop.Mode)))
                .ToArray()
        };
    }

    /// <summary>
    /// A process whose start time differs from the target's reuses its id and is not the target. Off Windows a
    /// start time is worked out from the boot time each process reads for itself, so two readings of one process
    /// differ by milliseconds; a second apart they are two processes.
    /// </summary>
    private static ElevatedProcessStopDisposition Stop(ProcessStopTarget target, ElevatedProcessStopMode mode)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(target.ProcessId);
        }
        catch (ArgumentException)
        {
            return ElevatedProcessStopDisposition.AlreadyExited;
        }

        using (process)
        {
            try
            {
                if (process.HasExited || (target.StartTime is { } startTime
                        && (process.StartTime - startTime).Duration() >= TimeSpan.FromSeconds(1)))
                    return ElevatedProcessStopDisposition.AlreadyExited;

                if (mode == ElevatedProcessStopMode.Forceful)
                    process.Kill(entireProcessTree: true);
                else if (!process.CloseMainWindow())
                    return ElevatedProcessStopDisposition.Skipped;

                return process.WaitForExit(StopWait)
                    ? ElevatedProcessStopDisposition.Terminated
                    : ElevatedProcessStopDisposition.StillRunning;
            }
            catch (InvalidOperationException)
            {
                return ElevatedProcessStopDisposition.AlreadyExited;
            }
            catch (Win32Exception)
            {
                return ElevatedProcessStopDisposition.Skipped;
            }
        }
    }

    private async Task WatchClientAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                if (!IsRunning(Volatile.Read(ref _clientProcessId)))
                {
                    _stop.Cancel();
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }
}
