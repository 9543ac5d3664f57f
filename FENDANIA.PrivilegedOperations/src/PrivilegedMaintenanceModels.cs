/*
 * MSIX processor architectures, artifact and bundle payload kinds, and deployment scopes used by
 * privileged maintenance.
 */
namespace FENDANIA.PrivilegedOperations;

public enum MsixProcessorArchitecture
{
    /// <summary>
    /// Unknown is 0, the default value.
    /// </summary>
    Unknown,
    Neutral,
    X86,
    X64,
    X86A64,
    Arm,
    Arm64
}

public enum MsixArtifactKind
{
    Package,
    Bundle
}

public enum MsixBundlePayloadKind
{
    Application,
    Resource
}

public enum MsixDeploymentScope
{
    NotApplicable,
    CurrentUser,
    AllUsersRegistration,
    ProvisionForFutureUsers,
    UnknownRegistration
}
