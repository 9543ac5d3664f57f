/*
 * Immutable positional records carrying an installer authorization: a payload of identifiers,
 * package details, arguments and a validity window, paired with signature bytes; they hold data
 * only and validate nothing.
 */
using System;
using System.Collections.Generic;

namespace FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
/// <summary>
/// Record equality compares ArtifactSha256 and NormalizedArguments by reference, so payloads whose
/// arrays or lists hold equal contents but are separate instances are not equal.
/// </summary>
public sealed record CatalogInstallerAuthorizationPayload(
    uint ContractVersion,
    string KeyId,
    string Issuer,
    string Audience,
    string ProductChannel,
    Guid AuthorizationId,
    Guid ForegroundOperationId,
    Guid PrivilegedSessionId,
    Guid PackageUid,
    string PackageVersion,
    long DefinitionRevision,
    byte[] ArtifactSha256,
    CatalogInstallerKind InstallerKind,
    CatalogInstallerOperationIdentity OperationIdentity,
    CatalogInstallerInteraction Interaction,
    IReadOnlyList<string> NormalizedArguments,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    InstallScopeType InstallScope
);

public sealed record CatalogInstallerAuthorization(
    CatalogInstallerAuthorizationPayload Payload,
    byte[] Signature
);
