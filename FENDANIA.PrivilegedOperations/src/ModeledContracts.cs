/*
 * Immutable records model a package operation from request to plan: the request holds artifact,
 * hash, scope and privilege inputs; a prepared operation adds package info and a privilege
 * requirement; a plan groups prepared operations into four lists.
 */
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Common.InstallPackage;
using FENDANIA.Models.Shared;

namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// Trailing parameters are optional, and IsUnattendedSafe defaults to true, unlike the other flags.
/// </summary>
public sealed record OperationPlanRequest(
    Guid OperationId,
    Guid PackageUid,
    string ArtifactPath,
    ArtifactHash ExpectedArtifactHash,
    int InspectionSchemaVersion,
    PrivilegeRequirement PersistedPrivilegeRequirement,
    InstallScopeType SelectedScope,
    RequestedExecutionLevel RequestedExecutionLevel,
    InstallPackageType InstallerType,
    PackageOperationIntent Intent,
    MsixDeploymentScope MsixScope,
    string? CurrentDestination,
    string? PackageFamilyName,
    bool RunAsCurrentUser = false,
    bool IsPortable = false,
    string? PortableDestination = null,
    bool IsUnattended = false,
    bool IsUnattendedSafe = true,
    bool HasUnattendedAuthorization = false,
    string? InspectedPackageFamilyName = null);

public sealed record PreparedOperation(
    OperationPlanRequest Request,
    InstallPackageInfo PackageInfo,
    PrivilegeRequirement PrivilegeRequirement,
    string? DeferredReason = null)
{
    /// <summary>
    /// Any non-null reason, including an empty string, marks the operation as deferred.
    /// </summary>
    public bool IsDeferred => DeferredReason is not null;
}

public sealed record OperationPlan(
    IReadOnlyList<PreparedOperation> InteractiveUser,
    IReadOnlyList<PreparedOperation> Administrator,
    IReadOnlyList<PreparedOperation> InstallerManaged,
    IReadOnlyList<PreparedOperation> Deferred);
