/*
 * Records a registry-key rebind attempt: the identity sought, the roots tried, the candidate keys
 * found, and the disposition.
 */
namespace ZalnoRia.InstalledApps.Models;

public sealed record RegistryKeyRebindDiagnostics(
    RegistryKeyRebindIdentity Identity,
    IReadOnlyList<string> AttemptedRoots,
    IReadOnlyList<string> CandidateRegistryKeys,
    InstalledAppReplacementDisposition Disposition)
{
    public bool IsAmbiguous => Disposition is InstalledAppReplacementDisposition.Ambiguous;
}
