using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using ZalnoRia.Core;

namespace FENDANIA.PrivilegedOperations;

/// <summary>Whether a request or artifact passed a policy, and why not when it didn't.</summary>
public sealed record PrivilegedValidationResult(bool IsValid, string? Error)
{
    public static PrivilegedValidationResult Valid { get; } = new(true, null);
}

/// <summary>What the host's policies consult while validating a request.</summary>
public sealed class PrivilegedValidationContext
{
    public IProductUpdateAuthorizer? ProductUpdateAuthorizer { get; init; }
}

/// <summary>
/// One request to the privileged host. Only the part its operation kind needs is set; everything
/// else keeps its empty default, which the request policies check.
/// </summary>
public sealed record PrivilegedOperationRequest
{
    public PrivilegedOperationKind OperationKind { get; init; }
    public Guid PackageUid { get; init; }
    public InstallScopeType InstallScope { get; init; }
    public SharedShortcutChoice? SharedShortcut { get; init; }
    public RegisteredMaintenanceTarget? RegisteredMaintenance { get; init; }
    public PrivilegedPortablePackageRecipe? PortableRecipe { get; init; }
    public PrivilegedProductRestartIntent? ProductRestart { get; init; }
    public OwnedTaskConfigurationChoices? OwnedTaskConfiguration { get; init; }
    public CatalogInstallerAuthorization? CatalogInstallerAuthorization { get; init; }
    public ElevatedProcessStopRequest? ProcessStop { get; init; }
    public UninstallEntryRemovalRequest? UninstallEntryRemoval { get; init; }
    public string? Destination { get; init; }
    public IReadOnlyList<string> NormalizedArguments { get; init; } = [];
    public string ArtifactPath { get; init; } = string.Empty;
    public string ApprovedArtifactRoot { get; init; } = string.Empty;
    public ArtifactHash ExpectedArtifactHash { get; init; } = new("NONE", string.Empty);
}

/// <summary>How a privileged operation ended; a process stop also lists what happened to each process.</summary>
public sealed record PrivilegedExecutionResult(PrivilegedExecutionOutcome Outcome, int? ExitCode, string? Error = null)
{
    public IReadOnlyList<ElevatedProcessStopResult>? ProcessStops { get; init; }
}

/// <summary>A prepared operation ready to execute, or the reason it was rejected.</summary>
public sealed record PrivilegedOperationPreparation(IPreparedPrivilegedOperation? Operation, string? Error = null);

/// <summary>The desired state of the program's two scheduled tasks and the daily update run's options.</summary>
public sealed record OwnedTaskConfigurationChoices(
    OwnedTaskDesiredState AutoStart,
    OwnedTaskDesiredState DailyUpdates,
    bool UpdateInstalledApps,
    bool UpdatePortableApps,
    short IntervalDays,
    int StartMinuteOfDay,
    bool OnlyWhenIdle)
{
    /// <summary>
    /// Both desired states must be defined, the interval at least one day and the start minute
    /// within one day (0 to 1439).
    /// </summary>
    public bool HasValidShape() =>
        Enum.IsDefined(AutoStart)
        && Enum.IsDefined(DailyUpdates)
        && IntervalDays >= 1
        && StartMinuteOfDay is >= 0 and < 1440;
}

/// <summary>The processes to stop with the host's rights, and how.</summary>
public sealed record ElevatedProcessStopRequest(IReadOnlyList<ProcessStopTarget> Targets, ElevatedProcessStopMode Mode);

public sealed record ElevatedProcessStopResult(ProcessStopTarget Target, ElevatedProcessStopDisposition Disposition);

/// <summary>The installed program whose registered uninstaller, modifier or repairer runs.</summary>
public sealed record RegisteredMaintenanceTarget(string? RegistrationPath, string? ProductName);

/// <summary>The program and arguments the registration authorizes for the operation.</summary>
public sealed record ResolvedRegisteredMaintenanceAuthority(
    RegisteredMaintenanceTarget Target,
    PrivilegedOperationKind OperationKind,
    string ExecutablePath,
    IReadOnlyList<string> Arguments);

/// <summary>An uninstall entry (Add/Remove Programs) to delete: its key and the name it must still show.</summary>
public sealed record UninstallEntryRemovalRequest(string RegistryKeyPath, string ExpectedDisplayName);

public sealed record PrivilegedProcessInvocation(string FileName, IReadOnlyList<string> Arguments, string? WorkingDirectory = null);

/// <summary>Whether a stop target still runs, and whether it is the same process and executable.</summary>
public sealed record PrivilegedProcessInspection(bool IsRunning, bool IsSameProcess, string? ExecutablePath);

public sealed record PrivilegedProductIdentity(string ProductName, PrivilegedProductChannel Channel);

public sealed record PrivilegedOperationAuditIdentity(
    Guid OperationId,
    Guid SessionId,
    PrivilegedOperationAuditKind Kind,
    Guid PackageUid,
    string CallerExecutablePath);

public sealed record RegisteredMsixPackage(string PackageFamilyName, string PackageFullName);

public sealed record ArtifactInspectionRequest(string ArtifactPath, ArtifactHash ExpectedArtifactHash);

/// <summary>What reading an artifact established: its size and hash.</summary>
public sealed record ArtifactFacts(string ArtifactPath, long ByteLength, ArtifactHash Hash);

/// <summary>Result of a Windows access check against a protected object.</summary>
internal sealed record PrivilegedAuthorityAccessCheckResult(bool IsGranted, uint GrantedAccess, int Error);

/// <summary>
/// Whether this process can use the privileged host, and which operations then; a portable layout
/// allows catalog installs only.
/// </summary>
public sealed record PrivilegedHostAvailabilityResult(bool IsAvailable, PrivilegedHostAvailabilityStatus Status, string? FailureReason = null)
{
    public bool SupportsOperation(PrivilegedOperationKind kind)
        => IsAvailable || (Status == PrivilegedHostAvailabilityStatus.PortableCatalogOnly && kind == PrivilegedOperationKind.InstallCatalogUpdate);
}
