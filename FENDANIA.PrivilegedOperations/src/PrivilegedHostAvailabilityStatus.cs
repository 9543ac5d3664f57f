/*
 * Host availability results. Available, the first member, is the default value.
 */
namespace FENDANIA.PrivilegedOperations;

public enum PrivilegedHostAvailabilityStatus
{
    Available,
    UnsupportedPlatform,
    InvalidProductRoot,
    CallerIdentityUnavailable,
    CallerCodeRootWritable,
    PortableCatalogOnly,
    UnsupportedPortableLayout
}
