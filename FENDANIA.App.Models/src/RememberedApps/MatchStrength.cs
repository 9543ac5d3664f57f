/*
 * Seven match kinds with implicit values 0 (None) through 6 (Owned), in declaration order.
 */
namespace FENDANIA.App.Models.RememberedApps;

public enum MatchStrength
{
    /// <summary>No match.</summary>
    None,
    AttributesSoleCandidate,
    AttributesExact,
    PackageUid,
    RegistryKey,
    PackageFamilyName,
    Owned
}
