using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public interface IPrivilegedOperationClient
{
    Task<PrivilegedExecutionResult> ExecuteAsync(
        PrivilegedOperationSpec operation,
        CancellationToken cancellationToken);

    Task<PrivilegedExecutionResult> ExecuteCatalogInstallerAsync(
        CatalogInstallerExecutionSpec operation,
        CancellationToken cancellationToken);

    Task ReleaseAsync();

    /// <summary>
    /// Default interface member: an implementation that does not override this throws
    /// NotSupportedException, so callers must only use it on clients that configure owned tasks.
    /// </summary>
    Task<PrivilegedExecutionResult> ConfigureOwnedTasksAsync(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This privileged-operation client does not configure owned tasks.");

    /// <summary>
    /// Default routes through ExecuteAsync with a restore-point spec, so any client supporting
    /// ExecuteAsync gets this without overriding it.
    /// </summary>
    Task<PrivilegedExecutionResult> CreateSystemRestorePointAsync(
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
        => ExecuteAsync(PrivilegedOperationSpec.CreateSystemRestorePoint(hostLifetime), cancellationToken);
}

/// <summary>
/// Error is meant for the failed case; it defaults to null.
/// </summary>
public sealed record PrivilegedHostTransferResult(
    bool IsTransferred,
    string? Error = null);

/// <summary>
/// Falls back to a generic message when the availability result carries no failure reason, and
/// keeps the full result for callers.
/// </summary>
public sealed class PrivilegedHostUnavailableException(
    PrivilegedHostAvailabilityResult availability)
    : InvalidOperationException(availability.FailureReason ?? "The privileged helper is unavailable.")
{
    public PrivilegedHostAvailabilityResult Availability { get; } = availability;
}

internal sealed class PrivilegedHostSessionFailureException : IOException
{
    public PrivilegedHostSessionFailureException(
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public interface IPrivilegedHostHandoffClient
{
    bool HasRetainedHost { get; }

    /// <summary>
    /// Default false: unless overridden, a retained host is not reported as outliving the client.
    /// </summary>
    bool RetainedHostKeptUntilClientExits => false;

    /// <summary>
    /// Default trusts HasRetainedHost without any check; implementations that can probe the
    /// retained host should override this.
    /// </summary>
    Task<bool> HasVerifiedRetainedHostAsync(CancellationToken cancellationToken)
        => Task.FromResult(HasRetainedHost);

    Task<bool> AdoptAsync(
        PrivilegedHostHandoffDescriptor descriptor,
        PrivilegedLaunchIntent intent,
        CancellationToken cancellationToken);

    Task<PrivilegedHostHandoffDescriptor> PrepareHandoffAsync(
        PrivilegedHostLifetime hostLifetime,
        PrivilegedHostHandoffPurpose purpose,
        CancellationToken cancellationToken);

    Task<PrivilegedHostTransferResult> TransferToAsync(
        PrivilegedHostHandoffDescriptor descriptor,
        int replacementProcessId,
        CancellationToken cancellationToken);
}

/// <summary>
/// The client of the elevated privileged host, over the named pipe that FENDANIA.PrivilegedOperations describes. When no retained host can serve
/// an operation it starts the host elevated (runas) with a fresh session. Each exchange connects, answers the host's
/// challenge with the session proof, sends one envelope and reads one answer. A host started for more than one
/// request is retained until it is released, handed to another process, or this client is disposed; a host started
/// for one request exits after answering it.
/// </summary>
public sealed class PrivilegedHostClient
    : IPrivilegedOperationClient,
      IPrivilegedHostHandoffClient,
      IDisposable
{
    /// <summary>
    /// A Win32 error raised with this code when the elevated start is refused is reported as Cancelled, not Failed.
    /// </summary>
    private const int ErrorCancelled = 1223;
    private const int SessionSecretLength = 32;

    /// <summary>
    /// The first connection also waits for a host that has just been started.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A probe may answer the running copy's message thread, and a release is a courtesy, so both give up sooner.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A handoff must be adopted within the 65 seconds the running copy reserves for it.
    /// </summary>
    private static readonly TimeSpan HandoffLifetime = TimeSpan.FromSeconds(60);

    private readonly IPrivilegedHostAvailabilityService _availability;
    private readonly string _hostExecutablePath;
    private readonly Func<ProcessStartInfo, Process?> _startProcess;
    private readonly ILogger<PrivilegedHostClient>? _logger;
    private readonly SemaphoreSlim _hostLock = new(1, 1);
    private HostSession? _retained;

    /// <summary>
    /// Starts the host installed beside the running client.
    /// </summary>
    public PrivilegedHostClient(
        IPrivilegedHostAvailabilityService availability,
        ILogger<PrivilegedHostClient>? logger = null)
        : this(
            availability,
            Path.Combine(ClientProductCodeRoot.Current, PrivilegedProductNames.HostExecutableName),
            Process.Start,
            logger)
    {
    }

    internal PrivilegedHostClient(
        IPrivilegedHostAvailabilityService availability,
        string hostExecutablePath,
        Func<ProcessStartInfo, Process?> startProcess,
        ILogger<PrivilegedHostClient>? logger = null)
    {
        _availability = availability ?? throw new ArgumentNullException(nameof(availability));
        ArgumentException.ThrowIfNullOrWhiteSpace(hostExecutablePath);
        _hostExecutablePath = hostExecutablePath;
        _startProcess = startProcess ?? throw new ArgumentNullException(nameof(startProcess));
        _logger = logger;
    }

    public bool HasRetainedHost => _retained is { HasExited: false };

    public bool RetainedHostKeptUntilClientExits
        => _retained is { HasExited: false, Lifetime: PrivilegedHostLifetime.InteractiveSession };

    public Task<PrivilegedExecutionResult> ExecuteAsync(
        PrivilegedOperationSpec operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Unattended work never waits for a user, so an operation that needs one is refused before any host is used.
        if (operation.IsUnattended && operation.RequiresInteractiveSession)
        {
            return Task.FromResult(new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Rejected,
                null,
                DeferredReasons.InteractiveSessionRequired));
        }

        return RunAsync(
            operation.OperationKind,
            operation.HostLifetime,
            operation.IsUnattended,
            (_, _) => Task.FromResult(operation.ToRequest()),
            cancellationToken);
    }

    public Task<PrivilegedExecutionResult> ExecuteCatalogInstallerAsync(
        CatalogInstallerExecutionSpec operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return RunAsync(
            PrivilegedOperationKind.InstallCatalogUpdate,
            operation.HostLifetime,
            false,
            operation.ToRequestAsync,
            cancellationToken);
    }

    public Task<PrivilegedExecutionResult> ConfigureOwnedTasksAsync(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(choices);
        return RunAsync(
            PrivilegedOperationKind.ConfigureOwnedTasks,
            hostLifetime,
            false,
            (_, _) => Task.FromResult(new PrivilegedOperationRequest
            {
                OperationKind = PrivilegedOperationKind.ConfigureOwnedTasks,
                OwnedTaskConfiguration = choices
            }),
            cancellationToken);
    }

    /// <summary>
    /// Releasing a host that is already gone is not an error: it no longer holds administrator access either way.
    /// </summary>
    public async Task ReleaseAsync()
    {
        var host = Interlocked.Exchange(ref _retained, null);
        if (host is not null)
        {
            await ReleaseQuietlyAsync(host).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Proves the session on the retained host; a host that no longer answers is dropped.
    /// </summary>
    public async Task<bool> HasVerifiedRetainedHostAsync(CancellationToken cancellationToken)
    {
        var host = _retained;
        if (host is null)
        {
            return false;
        }

        try
        {
            if (!host.HasExited)
            {
                await ExchangeAsync(host, ProbeTimeout, null, cancellationToken).ConfigureAwait(false);
                return true;
            }
        }
        catch (PrivilegedHostSessionFailureException exception)
        {
            _logger?.LogWarning(exception, "The retained privileged helper did not answer.");
        }

        Forget(host);
        return false;
    }

    /// <summary>
    /// A background launch runs on the adopted host until its run ends, so it needs a host kept until this client
    /// exits; and this client retains one host at most. A host that cannot be kept is released, so no elevated helper
    /// outlives its use.
    /// </summary>
    public async Task<bool> AdoptAsync(
        PrivilegedHostHandoffDescriptor descriptor,
        PrivilegedLaunchIntent intent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (descriptor.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return false;
        }

        var host = new HostSession(
            descriptor.PipeName,
            new PrivilegedSessionBinding(descriptor.SessionId, descriptor.SessionSecret),
            descriptor.HostLifetime,
            null,
            descriptor.HostProcessId);
        try
        {
            await ExchangeAsync(host, ConnectTimeout, null, cancellationToken).ConfigureAwait(false);
        }
        catch (PrivilegedHostSessionFailureException exception)
        {
            _logger?.LogWarning(exception, "The handed-over privileged helper could not be adopted.");
            return false;
        }

        var adopted = false;
        await _hostLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_retained is { HasExited: true })
            {
                _retained = null;
            }

            if (_retained is null
                && (intent != PrivilegedLaunchIntent.Background
                    || descriptor.HostLifetime == PrivilegedHostLifetime.InteractiveSession))
            {
                _retained = host;
                adopted = true;
            }
        }
        finally
        {
            _hostLock.Release();
        }

        if (!adopted)
        {
            await ReleaseQuietlyAsync(host).ConfigureAwait(false);
        }

        return adopted;
    }

    /// <summary>
    /// Starts a host when none is retained, proves it answers, and describes it for another process until the
    /// handoff expires.
    /// </summary>
    public async Task<PrivilegedHostHandoffDescriptor> PrepareHandoffAsync(
        PrivilegedHostLifetime hostLifetime,
        PrivilegedHostHandoffPurpose purpose,
        CancellationToken cancellationToken)
    {
        var availability = _availability.Evaluate();
        if (!availability.IsAvailable)
        {
            throw new PrivilegedHostUnavailableException(availability);
        }

        var host = await AcquireHostAsync(hostLifetime, true, cancellationToken).ConfigureAwait(false)
            ?? throw new PrivilegedHostSessionFailureException("The privileged helper did not start.");
        await ExchangeAsync(host, ConnectTimeout, null, cancellationToken).ConfigureAwait(false);
        return new PrivilegedHostHandoffDescriptor(
            purpose,
            host.Lifetime,
            host.PipeName,
            host.HostProcessId,
            host.Session.SessionId,
            host.Session.SessionSecret,
            DateTimeOffset.UtcNow + HandoffLifetime);
    }

    /// <summary>
    /// Binds the host's session to the replacement process. Once the host accepts, this client no longer holds it.
    /// </summary>
    public async Task<PrivilegedHostTransferResult> TransferToAsync(
        PrivilegedHostHandoffDescriptor descriptor,
        int replacementProcessId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (descriptor.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return new PrivilegedHostTransferResult(false, "The privileged helper handoff has expired.");
        }

        var session = new PrivilegedSessionBinding(descriptor.SessionId, descriptor.SessionSecret);
        var host = _retained is { } retained && retained.Session.SessionId == descriptor.SessionId
            ? retained
            : new HostSession(descriptor.PipeName, session, descriptor.HostLifetime, null, descriptor.HostProcessId);
        try
        {
            var answer = await ExchangeAsync(
                host,
                ConnectTimeout,
                nonce => new PrivilegedHostEnvelope(Transfer: new PrivilegedSessionTransfer(
                    descriptor.SessionId,
                    replacementProcessId,
                    PrivilegedHostWire.CreateProof(session, nonce, replacementProcessId))),
                cancellationToken).ConfigureAwait(false);
            var acknowledgement = answer?.TransferAcknowledgement;
            if (acknowledgement is null)
            {
                return new PrivilegedHostTransferResult(false, "The privileged helper did not acknowledge the transfer.");
            }

            if (acknowledgement.IsAccepted)
            {
                Forget(host);
            }

            return new PrivilegedHostTransferResult(acknowledgement.IsAccepted, acknowledgement.Error);
        }
        catch (PrivilegedHostSessionFailureException exception)
        {
            return new PrivilegedHostTransferResult(false, exception.Message);
        }
    }

    /// <summary>
    /// Releases the retained host, so administrator access does not outlive the client.
    /// </summary>
    public void Dispose()
    {
        ReleaseAsync().GetAwaiter().GetResult();
        _hostLock.Dispose();
    }

    private async Task<PrivilegedExecutionResult> RunAsync(
        PrivilegedOperationKind operationKind,
        PrivilegedHostLifetime hostLifetime,
        bool isUnattended,
        Func<Guid, CancellationToken, Task<PrivilegedOperationRequest>> createRequest,
        CancellationToken cancellationToken)
    {
        var availability = _availability.Evaluate();
        if (!availability.SupportsOperation(operationKind))
        {
            throw new PrivilegedHostUnavailableException(availability);
        }

        HostSession? host;
        try
        {
            // Unattended work runs only on a retained host, since starting one would prompt for administrator rights.
            host = await AcquireHostAsync(hostLifetime, !isUnattended, cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Cancelled,
                null,
                "Administrator permission was declined.");
        }

        if (host is null)
        {
            return new PrivilegedExecutionResult(
                PrivilegedExecutionOutcome.Unavailable,
                null,
                "No retained administrator helper is available for unattended work.");
        }

        PrivilegedOperationRequest request;
        try
        {
            request = await createRequest(host.Session.SessionId, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A host started for this one request would otherwise wait for it until the client exits.
            if (host.Lifetime == PrivilegedHostLifetime.Request)
            {
                Forget(host);
                await ReleaseQuietlyAsync(host).ConfigureAwait(false);
            }

            throw;
        }

        try
        {
            var answer = await ExchangeAsync(
                host,
                ConnectTimeout,
                _ => new PrivilegedHostEnvelope(Request: request),
                cancellationToken).ConfigureAwait(false);
            return answer?.Result
                ?? throw new PrivilegedHostSessionFailureException("The privileged helper answered without a result.");
        }
        finally
        {
            // A host of request lifetime exits once it has answered.
            if (host.Lifetime == PrivilegedHostLifetime.Request)
            {
                Forget(host);
            }
        }
    }

    /// <summary>
    /// Returns the retained host, or starts one; only a host meant for more than one request is retained. Returns
    /// null when none is retained and starting one is not allowed.
    /// </summary>
    private async Task<HostSession?> AcquireHostAsync(
        PrivilegedHostLifetime hostLifetime,
        bool mayStart,
        CancellationToken cancellationToken)
    {
        if (!Enum.IsDefined(hostLifetime))
        {
            throw new ArgumentOutOfRangeException(nameof(hostLifetime));
        }

        await _hostLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_retained is { HasExited: true })
            {
                _retained = null;
            }

            if (_retained is not null || !mayStart)
            {
                return _retained;
            }

            var host = StartHost(hostLifetime);
            if (hostLifetime != PrivilegedHostLifetime.Request)
            {
                _retained = host;
            }

            return host;
        }
        finally
        {
            _hostLock.Release();
        }
    }

    /// <summary>
    /// The session secret is made here and given only to the host, on its elevated command line.
    /// </summary>
    private HostSession StartHost(PrivilegedHostLifetime hostLifetime)
    {
        var arguments = new PrivilegedHostStartArguments(
            $"QuickInstaller.PrivilegedHost.{Guid.NewGuid():N}",
            new PrivilegedSessionBinding(Guid.NewGuid(), RandomNumberGenerator.GetBytes(SessionSecretLength)),
            Environment.ProcessId,
            hostLifetime);
        var startInfo = new ProcessStartInfo
        {
            FileName = _hostExecutablePath,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(_hostExecutablePath)),
            UseShellExecute = true,
            Verb = "runas",
        };
        foreach (var argument in arguments.ToArguments())
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = _startProcess(startInfo)
            ?? throw new PrivilegedHostSessionFailureException("The privileged helper did not start.");
        _logger?.LogInformation(
            "Privileged helper started. ProcessId={ProcessId}; Lifetime={Lifetime}",
            process.Id,
            hostLifetime);
        return new HostSession(arguments.PipeName, arguments.Session, hostLifetime, process, process.Id);
    }

    private async Task ReleaseQuietlyAsync(HostSession host)
    {
        try
        {
            await ExchangeAsync(
                host,
                ProbeTimeout,
                _ => new PrivilegedHostEnvelope(Release: true),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (PrivilegedHostSessionFailureException exception)
        {
            _logger?.LogDebug(exception, "The privileged helper was gone before its release.");
        }
    }

    private void Forget(HostSession host) => Interlocked.CompareExchange(ref _retained, null, host);

    /// <summary>
    /// Connects and proves the session. With no message this only probes; a release gets no answer; any other
    /// message gets one. A broken, refused or silent exchange drops the host and fails as a session failure.
    /// </summary>
    private async Task<PrivilegedHostEnvelope?> ExchangeAsync(
        HostSession host,
        TimeSpan connectTimeout,
        Func<byte[], PrivilegedHostEnvelope>? createMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            // Off Windows the pipe is a socket that CurrentUserOnly keeps to this user. On Windows the elevated host
            // is not this user's token, so its pipe is checked for an administrator owner instead.
            await using var pipe = new NamedPipeClientStream(
                ".",
                host.PipeName,
                PipeDirection.InOut,
                OperatingSystem.IsWindows()
                    ? PipeOptions.Asynchronous
                    : PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync((int)connectTimeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false);
            if (OperatingSystem.IsWindows())
            {
                VerifyElevatedOwner(pipe);
            }

            if ((await PrivilegedHostWire.ReadAsync(pipe, cancellationToken).ConfigureAwait(false)).Challenge
                is not { Nonce.Length: > 0 } challenge)
            {
                throw new PrivilegedHostSessionFailureException("The privileged helper did not open with a challenge.");
            }

            await PrivilegedHostWire.WriteAsync(
                pipe,
                new PrivilegedHostEnvelope(Handshake: new PrivilegedSessionHandshake(
                    host.Session.SessionId,
                    Environment.ProcessId,
                    PrivilegedHostWire.CreateProof(host.Session, challenge.Nonce, Environment.ProcessId))),
                cancellationToken).ConfigureAwait(false);
            var acknowledgement = (await PrivilegedHostWire.ReadAsync(pipe, cancellationToken).ConfigureAwait(false))
                .HandshakeAcknowledgement
                ?? throw new PrivilegedHostSessionFailureException("The privileged helper did not answer the handshake.");
            if (!acknowledgement.IsAccepted)
            {
                throw new PrivilegedHostSessionFailureException(
                    acknowledgement.Error ?? "The privileged helper refused the session.");
            }

            host.HostProcessId = challenge.HostProcessId;
            if (createMessage is null)
            {
                return null;
            }

            var message = createMessage(challenge.Nonce);
            await PrivilegedHostWire.WriteAsync(pipe, message, cancellationToken).ConfigureAwait(false);
            return message.Release
                ? null
                : await PrivilegedHostWire.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Forget(host);
            throw exception as PrivilegedHostSessionFailureException
                ?? new PrivilegedHostSessionFailureException("The privileged helper session failed.", exception);
        }
    }

    /// <summary>
    /// Only an elevated process creates objects owned by Administrators or SYSTEM, so a pipe that a process without
    /// administrator rights created first under the host's name is refused.
    /// </summary>
    private static void VerifyElevatedOwner(NamedPipeClientStream pipe)
    {
        var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null
            || !(owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                 || owner.IsWellKnown(WellKnownSidType.LocalSystemSid)))
        {
            throw new PrivilegedHostSessionFailureException("The privileged helper pipe is not owned by an administrator.");
        }
    }

    private sealed class HostSession(
        string pipeName,
        PrivilegedSessionBinding session,
        PrivilegedHostLifetime lifetime,
        Process? process,
        int hostProcessId)
    {
        public string PipeName { get; } = pipeName;

        public PrivilegedSessionBinding Session { get; } = session;

        public PrivilegedHostLifetime Lifetime { get; } = lifetime;

        public int HostProcessId { get; set; } = hostProcessId;

        /// <summary>
        /// Known only for a host this client started; a host handed over is found gone when it no longer answers.
        /// </summary>
        public bool HasExited => process?.HasExited == true;
    }
}
