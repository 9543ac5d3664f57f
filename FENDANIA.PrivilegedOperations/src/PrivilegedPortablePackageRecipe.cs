/*
 * Install recipe giving protocol version, payload kind and the relative entry point of a portable
 * package.
 */
namespace FENDANIA.PrivilegedOperations;

public sealed record PrivilegedPortablePackageRecipe(
    int ProtocolVersion,
    PrivilegedPortablePayloadKind PayloadKind,
    string RelativeEntryPoint);
