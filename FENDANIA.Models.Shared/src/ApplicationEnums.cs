/*
 * Short-backed enums naming which version part an update changes and which version component is
 * meant. In each, zero marks an unknown or absent choice.
 */
namespace FENDANIA.Models.Shared;

public enum UpdateKind : short
{
    Unknown = 0,
    Major = 1,
    Minor = 2,
    Patch = 3,
    PackageRevision = 4
}

public enum VersionSeparationType : short
{
    None = 0,
    Major = 1,
    Minor = 2,
    Build = 3,
    Revision = 4
}
