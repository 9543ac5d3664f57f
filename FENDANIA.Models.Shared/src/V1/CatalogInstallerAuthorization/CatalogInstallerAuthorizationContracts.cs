namespace FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;

/// <summary>
/// Every enum here starts at 1, so a zero value is never a defined member.
/// </summary>
public enum CatalogInstallerInteraction : uint
{
    Interactive = 1,
    Silent = 2,
}

public enum CatalogInstallerOperationIdentity : uint
{
    Install = 1,
    Update = 2,
}

public enum CatalogInstallerArchitecture : uint
{
    X86 = 1,
    X64 = 2,
    Arm32 = 3,
    Arm64 = 4,
}

public enum CatalogInstallerKind : uint
{
    Executable = 1,
    Msi = 2,
}

/// <summary>
/// What the client asks the service to authorize for one package: the operation, the exact
/// artifact and arguments, and the privileged session that will run it.
/// </summary>
public sealed record CatalogInstallerAuthorizationRequest(
    Guid ForegroundOperationId,
    Guid PrivilegedSessionId,
    byte[] ArtifactSha256,
    CatalogInstallerKind InstallerKind,
    CatalogInstallerOperationIdentity OperationIdentity,
    CatalogInstallerInteraction Interaction,
    IReadOnlyList<string> NormalizedArguments,
    InstallScopeType InstallScope);
