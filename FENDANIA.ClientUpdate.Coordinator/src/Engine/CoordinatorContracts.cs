using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

public enum CoordinatorLifecyclePhase
{
    ProcessStarted,
    LockAcquired,
    Recovery,
    Completed,
    Failure,
}

/// <summary>The kind of exception that ended or troubled a pass, for the lifecycle log.</summary>
public enum CoordinatorFailureKind
{
    Unknown,
    Argument,
    Unauthorized,
    InputOutput,
    Timeout,
    Network,
    Cancelled,
    Protocol,
}

/// <summary>One lifecycle line of the coordinator log (written as JSON, nulls left out).</summary>
public sealed record CoordinatorLifecycleDiagnostic(
    CoordinatorLifecyclePhase Phase,
    string CoordinatorVersion,
    int CoordinatorProcessId,
    int? ClientProcessId,
    string? ClientVersion,
    string? PendingVersion,
    ClientUpdateTrigger? Trigger,
    InstallScopeType? InstallScope,
    CoordinatorOutcome? Outcome,
    CoordinatorFailureKind? ExceptionKind,
    int? ExitCode,
    string? Detail);

/// <summary>What started the pass, the client that asks, where to restart it and the licence revision it accepted.</summary>
public sealed record CoordinatorRunRequest(
    ClientUpdateTrigger Trigger,
    ClientUpdateCheckRequest Check,
    IReadOnlyList<string> RestartArguments,
    string? AcceptedEula);

/// <summary>How the pass ended; Detail is the pending version, or what went wrong.</summary>
public sealed record CoordinatorRunResult(CoordinatorOutcome Outcome, string? Detail = null);

/// <summary>A downloaded package that passed verification, its files staged in a folder.</summary>
public sealed record ClientUpdatePackage(string Version, string StagedFolder, ClientPackageManifest Manifest);

/// <summary>Puts a verified package in place of the running client.</summary>
public interface IClientUpdateApplier
{
    Task<CoordinatorRunResult> ApplyAsync(ClientUpdatePackage package, CoordinatorRunRequest request, CancellationToken cancellationToken);
}
