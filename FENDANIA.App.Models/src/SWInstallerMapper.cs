/*
 * Copies a server update response into the client installer model field by field, renaming
 * AppVersion to AppDisplayVersion and IsUpdate to UpdateVerdict. The update-status code reads
 * UpdateVerdict as the server's verdict.
 */
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.Updates;

namespace FENDANIA.App.Models;

public static class SWInstallerMapper
{
    public static SWInstaller MapToSWInstaller(this AppUpdateResponse a)
    {
        // A null response maps to null rather than to an empty installer, so callers must handle a
        // missing match.
        if (a == null) return null;
        // InstallOptions falls back to a new empty instance, so it is never null on the result.
        // LCID is cast to short, and the installer type is cast across enum types by underlying
        // value.
        return new SWInstaller
        {
            AppName = a.AppName,
            AppDisplayName = a.AppDisplayName,
            Publisher = a.Publisher,
            AppDisplayVersion = a.AppVersion,
            Platforms = a.Platforms,
            DisplayPackageType = a.DisplayPackageType,
            PackageType = a.PackageType,
            PackageFamilyName = a.PackageFamilyName,
            ExecPath = a.ExecPath,
            VersionFilePath = a.VersionFilePath,
            AppLogoUrl = a.AppLogoUrl,
            ShortDescription = a.ShortDescription,
            Description = a.Description,
            DescriptionUrl = a.DescriptionUrl,
            LCID = (short)a.LCID,
            DownloadSize = a.DownloadSize,
            ErrorMessage = a.ErrorMessage,
            HasError = a.HasError,
            InstallerType = (ZalnoRia.Core.Common.InstallPackage.InstallPackageType)a.InstallerType,
            InstallOptions = a.InstallOptions ?? new(),
            IsBeta = a.IsBeta,
            IsWebInstaller = a.IsWebInstaller,
            PackageUid = a.PackageUid,
            PackageLastModified = a.PackageLastModified,
            PackageLastUpdateCheck = a.PackageLastUpdateCheck,
            UseAppIconUrl = a.UseAppIconUrl,
            UpdateVerdict = a.IsUpdate,
            IsSuperseded = a.IsSuperseded,
            UpdateKind = a.UpdateKind,
            InstallScope = a.InstallScope
        };
    }
}
