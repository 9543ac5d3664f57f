using ZalnoRia.Core.Common.IO;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Turns one catalog row of a browse page into its list row: one installer per choice, the
/// platform of the choice the service preferred for this machine and the user's language.
/// </summary>
internal static class BrowseAppRowMapper
{
    /// <summary>
    /// The row is not yet attached to a host. The service's browse rows carry no category id, so
    /// the row keeps no category name and <paramref name="categories"/> is not read.
    /// </summary>
    public static SWPackageViewModel Create(
        BrowseAppDto dto,
        SettingsModel settings,
        IReadOnlyList<SWCategoryModel> categories,
        IReadOnlyList<SWLicenseType> licenseTypes,
        int preferredLanguage,
        ArchitectureCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var installers = dto.Choices.Select(choice => ToInstaller(dto.Key, choice)).ToList();
        var preferred = installers[dto.PreferredChoiceIndex];
        var row = new SWPackageViewModel(settings, preferred.Platforms, preferredLanguage, capabilities)
        {
            AppName = preferred.AppName ?? dto.Key.AppDisplayName,
            AppDisplayName = dto.Key.AppDisplayName,
            Publisher = preferred.Publisher ?? string.Empty,
            AppLogoUrl = preferred.AppLogoUrl ?? string.Empty,
            LicenseType = preferred.LicenseTypeId,
            LicenseName = licenseTypes.FirstOrDefault(x => x.LicenseTypeId == preferred.LicenseTypeId)?.Name ?? string.Empty,
            IsPortable = preferred.IsPortable,
            IsBeta = dto.Key.IsBeta,
            InstallScope = dto.Key.InstallScope,
        };
        // Setting the installers selects one: the preferred platform, then the user's language.
        row.PackageInstalls = installers.Select(installer => new SWPackageInstallModel(installer)).ToList();
        return row;
    }

    private static SWInstaller ToInstaller(BrowseAppKeyDto key, BrowseInstallerDto choice) => new()
    {
        PackageUid = choice.PackageUid,
        AppName = choice.AppName,
        AppDisplayName = key.AppDisplayName,
        AppDisplayVersion = key.AppDisplayVersion,
        Publisher = choice.Publisher,
        Platforms = choice.Platforms,
        LCID = (short)choice.LCID,
        DisplayLCID = (short)choice.DisplayLCID,
        PackageType = choice.PackageType,
        DisplayPackageType = key.DisplayPackageType,
        PackageFamilyName = choice.PackageFamilyName,
        VersionSeparation = choice.VersionSeparation,
        LicenseTypeId = choice.LicenseTypeId,
        DownloadSize = choice.DownloadSize,
        InstallerFile = choice.InstallerFile,
        ExecPath = choice.ExecPath,
        PackageLastModified = choice.PackageLastModified,
        AppLogoUrl = choice.AppLogoUrl,
        InstallerType = choice.InstallerType,
        InstallOptions = choice.InstallOptions ?? new(),
        ContentHash = choice.ContentHash,
        IsWebInstaller = choice.IsWebInstaller,
        HasError = choice.HasError,
        ErrorMessage = choice.ErrorMessage,
        IsBeta = key.IsBeta,
        IsPortable = key.DisplayPackageType == DisplayPackageType.Portable,
        InstallScope = key.InstallScope,
        IsCurrentUserOnly = key.InstallScope.IsUserScope(),
    };
}
