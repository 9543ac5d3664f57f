using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// One operation for the privileged host, as the client asks for it: the parts of the request the operation needs,
/// plus how long the host should stay. An unattended operation never prompts for administrator rights, so it runs
/// only on a retained host; one that needs an interactive session is refused when unattended.
/// </summary>
public sealed record PrivilegedOperationSpec(
    Guid PackageUid,
    PrivilegedOperationKind OperationKind,
    string ArtifactPath,
    ArtifactHash ExpectedArtifactHash,
    string ApprovedArtifactRoot,
    IReadOnlyList<string> NormalizedArguments,
    string? Destination,
    InstallScopeType InstallScope,
    PrivilegedHostLifetime HostLifetime,
    bool IsUnattended,
    PrivilegedPortablePackageRecipe? PortableRecipe,
    bool RequiresInteractiveSession,
    RegisteredMaintenanceTarget? RegisteredMaintenance)
{
    public ElevatedProcessStopRequest? ProcessStop { get; init; }

    /// <summary>A restore point carries no package or artifact; it covers the whole machine.</summary>
    public static PrivilegedOperationSpec CreateSystemRestorePoint(PrivilegedHostLifetime hostLifetime)
        => new(
            Guid.Empty,
            PrivilegedOperationKind.CreateSystemRestorePoint,
            string.Empty,
            new ArtifactHash("NONE", string.Empty),
            string.Empty,
            Array.Empty<string>(),
            null,
            InstallScopeType.Machine,
            hostLifetime,
            false,
            null,
            false,
            null);

    internal PrivilegedOperationRequest ToRequest()
        => new()
        {
            OperationKind = OperationKind,
            PackageUid = PackageUid,
            InstallScope = InstallScope,
            RegisteredMaintenance = RegisteredMaintenance,
            PortableRecipe = PortableRecipe,
            ProcessStop = ProcessStop,
            Destination = Destination,
            NormalizedArguments = NormalizedArguments,
            ArtifactPath = ArtifactPath,
            ApprovedArtifactRoot = ApprovedArtifactRoot,
            ExpectedArtifactHash = ExpectedArtifactHash
        };
}

/// <summary>
/// A catalog installer run by the privileged host. The service's authorization names the privileged session it
/// runs in, so the client asks for it through AuthorizeAsync once that session is known.
/// </summary>
public sealed record CatalogInstallerExecutionSpec(
    Guid PackageUid,
    string ArtifactPath,
    ArtifactHash ExpectedArtifactHash,
    string ApprovedArtifactRoot,
    IReadOnlyList<string> NormalizedArguments,
    InstallScopeType InstallScope,
    PrivilegedHostLifetime HostLifetime,
    Func<Guid, CancellationToken, Task<CatalogInstallerAuthorization>> AuthorizeAsync)
{
    internal async Task<PrivilegedOperationRequest> ToRequestAsync(Guid privilegedSessionId, CancellationToken cancellationToken)
        => new()
        {
            OperationKind = PrivilegedOperationKind.InstallCatalogUpdate,
            PackageUid = PackageUid,
            InstallScope = InstallScope,
            CatalogInstallerAuthorization = await AuthorizeAsync(privilegedSessionId, cancellationToken).ConfigureAwait(false),
            NormalizedArguments = NormalizedArguments,
            ArtifactPath = ArtifactPath,
            ApprovedArtifactRoot = ApprovedArtifactRoot,
            ExpectedArtifactHash = ExpectedArtifactHash
        };
}
