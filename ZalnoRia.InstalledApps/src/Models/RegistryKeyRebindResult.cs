using System.Collections.Generic;

namespace ZalnoRia.InstalledApps.Models;

/// <summary>
/// Represents a rebound uninstall registry key plus rebind decision context.
/// </summary>
/// <param name="RegistryKey">The rebound uninstall registry key when <see cref="RegistryKeyRebindDiagnostics.Disposition"/> is <see cref="InstalledAppReplacementDisposition.Matched"/>; otherwise <see langword="null"/>.</param>
/// <param name="Diagnostics">Structured context describing why the result is matched, unresolved, or ambiguous.</param>
public sealed record RegistryKeyRebindResult(
    Microsoft.Win32.RegistryKey? RegistryKey,
    RegistryKeyRebindDiagnostics Diagnostics)
{
    /// <summary>
    /// Gets the silent rebind disposition derived from <see cref="Diagnostics"/>.
    /// </summary>
    public InstalledAppReplacementDisposition Disposition => Diagnostics.Disposition;

    /// <summary>
    /// Creates a successful rebind result with structured diagnostics.
    /// </summary>
    /// <param name="registryKey">The rebound uninstall registry key.</param>
    /// <param name="identity">Stable identity fingerprint for the rebound value.</param>
    /// <param name="attemptedRoots">Roots attempted during rebind.</param>
    /// <param name="candidateRegistryKeys">Resolved candidate registry keys.</param>
    /// <returns>A matched rebind result.</returns>
    public static RegistryKeyRebindResult Matched(
        Microsoft.Win32.RegistryKey registryKey,
        RegistryKeyRebindIdentity identity,
        IReadOnlyList<string> attemptedRoots,
        IReadOnlyList<string> candidateRegistryKeys) =>
        Create(registryKey, identity, attemptedRoots, candidateRegistryKeys, InstalledAppReplacementDisposition.Matched);

    /// <summary>
    /// Creates a no-match rebind result carrying structured diagnostics.
    /// </summary>
    /// <param name="identity">Stable identity fingerprint for the rebound value.</param>
    /// <param name="attemptedRoots">Roots attempted during rebind.</param>
    /// <param name="candidateRegistryKeys">Resolved candidate registry keys.</param>
    /// <returns>A no-match rebind result.</returns>
    public static RegistryKeyRebindResult NotFound(
        RegistryKeyRebindIdentity identity,
        IReadOnlyList<string> attemptedRoots,
        IReadOnlyList<string> candidateRegistryKeys) =>
        Create(null, identity, attemptedRoots, candidateRegistryKeys, InstalledAppReplacementDisposition.NotFound);

    /// <summary>
    /// Creates an ambiguous rebind result carrying structured diagnostics.
    /// </summary>
    /// <param name="identity">Stable identity fingerprint for the rebound value.</param>
    /// <param name="attemptedRoots">Roots attempted during rebind.</param>
    /// <param name="candidateRegistryKeys">Resolved candidate registry keys.</param>
    /// <returns>An ambiguous rebind result.</returns>
    public static RegistryKeyRebindResult Ambiguous(
        RegistryKeyRebindIdentity identity,
        IReadOnlyList<string> attemptedRoots,
        IReadOnlyList<string> candidateRegistryKeys) =>
        Create(null, identity, attemptedRoots, candidateRegistryKeys, InstalledAppReplacementDisposition.Ambiguous);

    /// <summary>
    /// Single funnel for the three factories, so the key and the disposition are always set
    /// together. Only Matched passes a non-null key; NotFound and Ambiguous always pass null, which
    /// keeps RegistryKey null whenever Disposition is not Matched.
    /// </summary>
    private static RegistryKeyRebindResult Create(
        Microsoft.Win32.RegistryKey? registryKey,
        RegistryKeyRebindIdentity identity,
        IReadOnlyList<string> attemptedRoots,
        IReadOnlyList<string> candidateRegistryKeys,
        InstalledAppReplacementDisposition disposition) =>
        new(
            registryKey,
            new RegistryKeyRebindDiagnostics(identity, attemptedRoots, candidateRegistryKeys, disposition));
}
