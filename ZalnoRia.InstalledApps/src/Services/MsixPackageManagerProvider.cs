using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using ZalnoRia.Core.Common.InstallPackage;
using Microsoft.Extensions.Logging;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// The single MSIX integration point: enumerates installed packages via WinRT on demand.
/// </summary>
/// <param name="logger">Optional sink; never throws into callers.</param>
public sealed class MsixPackageManagerProvider(ILogger? logger = null) : IMsixPackageProvider
{
    /// <inheritdoc />
    public IEnumerable<MsixPackageInfo> GetPackages()
    {
        // FindPackagesForUser requires Windows 10 1809 (build 17763)
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
        {
            try
            {
                // EnumerateGuarded builds a full List before returning, so any WinRT failure is
                // raised inside this try. A lazy iterator would throw later, at the caller, past
                // this catch.
                return EnumerateGuarded();
            }
            catch (Exception e)
            {
                logger?.LogWarning(e, "{Method}: WinRT PackageManager enumeration failed", nameof(GetPackages));
                // An empty sequence, not null, keeps callers' LINQ and foreach free of null
                // checks.
                return [];
            }
        }

        logger?.LogDebug("{Method}: OS below Windows 10 1809 — skipping MSIX enumeration", nameof(GetPackages));
        return [];
    }

    /// <summary>WinRT enumeration, isolated so the non-Windows branch stays self-contained.</summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    private static List<MsixPackageInfo> EnumerateGuarded()
    {
        PackageManager packageManager = new();
        // The SID and the provisioned set are read once per enumeration instead of once per
        // package. Either may be null, and Map copes with that.
        string? currentUserSecurityId = TryGetCurrentUserSecurityId();
        IReadOnlySet<string>? provisionedPackageFamilies = TryGetProvisionedPackageFamilies(packageManager);
        List<MsixPackageInfo> result = [];
        // An empty user SID asks for the current user's packages.
        foreach (Package package in packageManager.FindPackagesForUser(string.Empty))
        {
            try
            {
                // Only packages that map without throwing are added, so the result may hold fewer
                // entries than the OS reports.
                result.Add(Map(packageManager, package, currentUserSecurityId, provisionedPackageFamilies));
            }
            catch
            {
                // a single malformed/partial package must not poison the whole enumeration
            }
        }
        return result;
    }

    /// <summary>Maps one AppX/MSIX metadata entry to a UI-agnostic record.</summary>
    /// <remarks>
    /// DisplayName prefers the first AppListEntry's localised name, falling back to
    /// Package.DisplayName for packages without a visible app.
    /// </remarks>
    /// <param name="packageManager">WinRT package manager used for the per-user install probe.</param>
    /// <param name="package">WinRT package metadata from FindPackagesForUser.</param>
    /// <param name="currentUserSecurityId">Raw current-user SID, to detect a per-user entry.</param>
    /// <param name="provisionedPackageFamilies">
    /// Provisioned family-name set, or null when unavailable.
    /// </param>
    [SupportedOSPlatform("windows10.0.17763.0")]
    private static MsixPackageInfo Map(PackageManager packageManager, Package package, string? currentUserSecurityId, IReadOnlySet<string>? provisionedPackageFamilies)
    {
        Windows.ApplicationModel.PackageId id = package.Id;
        string? display = null;
        bool hasVisibleApp = false;
        try
        {
            IReadOnlyList<Windows.ApplicationModel.Core.AppListEntry> entries = package.GetAppListEntries();
            hasVisibleApp = entries.Count > 0;
            if (hasVisibleApp)
            {
                // Only the first entry's name is used; a null DisplayInfo or name leaves display
                // null so the fallback below applies.
                display = TryGet(() => entries[0].DisplayInfo?.DisplayName);
            }
        }
        catch
        {
            // GetAppListEntries can throw for broken/corrupted packages; treat as no app
        }
        // This runs both when there is no visible app and when the entry's name was unreadable. It
        // can still end as null.
        display ??= TryGet(() => package.DisplayName);

        return new MsixPackageInfo(
            FullName: id.FullName,
            FamilyName: id.FamilyName,
            Name: id.Name,
            Version: FormatVersion(id.Version),
            Architecture: id.Architecture.ToString(),
            IsFramework: package.IsFramework,
            IsResourcePackage: package.IsResourcePackage,
            HasVisibleApp: hasVisibleApp,
            DisplayName: display,
            Publisher: TryGet(() => package.PublisherDisplayName),
            Description: TryGet(() => package.Description),
            Origin: MapOrigin(package.SignatureKind),
            InstallLocation: TryGet(() => package.InstalledLocation?.Path),
            RegistrationScope: ResolveRegistrationScope(
                packageManager,
                id.FullName,
                id.FamilyName,
                currentUserSecurityId,
                provisionedPackageFamilies));
    }

    /// <summary>
    /// Resolves the registration scope from the provisioned-package probe and per-user install entries.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Registration scope is advisory UI metadata; enumeration failures should not hide the package.")]
    private static MsixRegistrationScope ResolveRegistrationScope(
        PackageManager packageManager,
        string packageFullName,
        string packageFamilyName,
        string? currentUserSecurityId,
        IReadOnlySet<string>? provisionedPackageFamilies)
    {
        // Null means the provisioned set could not be read, which differs from false, meaning the
        // family is known to be unprovisioned.
        bool? provisioned = provisionedPackageFamilies?.Contains(packageFamilyName);

        // Only a family known not to be provisioned is probed for per-user install entries;
        // a provisioned or unknown family is classified from the provisioned signal alone.
        if (provisioned is not false)
        {
            // No per-user SIDs are passed, so the result rests on the provisioned flag and the
            // current SID alone.
            return MsixRegistrationScopeClassifier.Classify(
                currentUserSecurityId,
                [],
                provisioned);
        }

        try
        {
            // FindUsers runs here, but the Where and Select are deferred and enumerate inside
            // Classify, which is still within this try.
            IEnumerable<string> installStateUserSecurityIds = packageManager.FindUsers(packageFullName)
                .Where(user => user.InstallState == PackageInstallState.Installed)
                .Select(user => user.UserSecurityId);

            return MsixRegistrationScopeClassifier.Classify(
                currentUserSecurityId,
                installStateUserSecurityIds,
                provisioned);
        }
        catch
        {
            // Treat probe failures as scope-unknown, but keep the package enumerated.
            return MsixRegistrationScope.Unknown;
        }
    }

    /// <summary>
    /// Provisioned family names as a membership set, or null when the OS/API is unavailable.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Provisioned probe is advisory; enumeration should continue when the API is unavailable.")]
    private static IReadOnlySet<string>? TryGetProvisionedPackageFamilies(PackageManager packageManager)
    {
        // FindProvisionedPackages requires Windows 10 2004 (build 19041)
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
        {
            // Null, not an empty set, so scope resolution treats every family as unknown rather
            // than as not provisioned.
            return null;
        }

        try
        {
            // Family names are matched case-insensitively, and blank names are dropped so they
            // cannot match anything.
            HashSet<string> families = packageManager.FindProvisionedPackages()
                .Select(package => package.Id.FamilyName)
                .Where(family => !string.IsNullOrWhiteSpace(family))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Built eagerly, so WinRT errors surface inside this try.
            return families;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Current-user SID, or null when it cannot be read.</summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "SID lookup is advisory; enumeration must continue when it is unavailable.")]
    private static string? TryGetCurrentUserSecurityId()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // User can be null, which yields a null SID; callers accept that.
            return identity.User?.Value;
        }
        catch
        {
            // Any lookup failure degrades to null instead of stopping enumeration.
            return null;
        }
    }

    /// <summary>Maps WinRT package signature metadata to a coarse UI-level origin bucket.</summary>
    /// <remarks>
    /// WinRT adds no Origin axis beyond signature kind; sideloaded, enterprise- and developer-
    /// signed packages are not distinguished, so all fold into MsixOrigin.Sideloaded.
    /// </remarks>
    /// <param name="kind">
    /// Package signature enum value.
    /// None is unsigned (fold to MsixOrigin.Sideloaded), Developer and Enterprise fold to
    /// MsixOrigin.Sideloaded, Store to MsixOrigin.MicrosoftStore, System to MsixOrigin.System.
    /// </param>
    private static MsixOrigin MapOrigin(Windows.ApplicationModel.PackageSignatureKind kind) => kind switch
    {
        Windows.ApplicationModel.PackageSignatureKind.Store => MsixOrigin.MicrosoftStore,
        Windows.ApplicationModel.PackageSignatureKind.System => MsixOrigin.System,
        Windows.ApplicationModel.PackageSignatureKind.Enterprise => MsixOrigin.Sideloaded,
        Windows.ApplicationModel.PackageSignatureKind.Developer => MsixOrigin.Sideloaded,
        Windows.ApplicationModel.PackageSignatureKind.None => MsixOrigin.Sideloaded,
        _ => MsixOrigin.Unknown
    };

    /// <summary>Formats a WinRT four-part package version as a dotted string.</summary>
    /// <remarks>
    /// WinRT exposes .Major/.Minor/.Build/.Revision as ushort properties,
    /// then we normalise them to one string for display.
    /// </remarks>
    private static string FormatVersion(Windows.ApplicationModel.PackageVersion v) =>
        $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";

    /// <summary>Invokes a WinRT getter, swallowing any exception.</summary>
    private static string? TryGet(Func<string?> get)
    {
        // Any getter failure becomes null, so one unreadable property leaves only that field
        // empty.
        try { return get(); }
        catch { return null; }
    }
}
