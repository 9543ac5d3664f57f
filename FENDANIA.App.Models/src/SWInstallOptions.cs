/*
 * Bundles the inputs for one install run into get-only properties that are set once in the
 * constructor. It combines flags and paths from the caller with four values read from
 * SettingsModel.
 */
using FENDANIA.Models.Shared;
using System;

namespace FENDANIA.App.Models;

public class SWInstallOptions
{
    public SWInstallOptions(
        string softwarePackageFile,
        bool silent,
        bool isMsi,
        bool isUpdate,
        string installExecutable,
        bool uninstallBeforeInst,
        SettingsModel settings,
	        bool isMsix = false)
    {
        Settings = settings;
        SoftwarePackageFile = softwarePackageFile;
        Silent = silent;
        // CloseProcessBeforeInstall, DeleteAfterInstall, ServiceUrl and DownloadLocation are
        // copied from settings here. Later changes to that SettingsModel show through Settings but
        // not through these properties. A null settings throws NullReferenceException at this
        // line.
        CloseProcessBeforeInstall = settings.CloseProcessBeforeInstall;
        IsMsi = isMsi;
        IsMsix = isMsix;
        DeleteAfterInstall = settings.DeleteAfterInstall;
        IsUpdate = isUpdate;
        InstallExecutable = installExecutable;
        ServiceUrl = settings.ServiceUrl;
        DownloadLocation = settings.DownloadLocation;
        UninstallBeforeInst = uninstallBeforeInst;
    }
    public bool UninstallBeforeInst { get; }
    public string SoftwarePackageFile { get; }
    public bool Silent { get; }
    public bool CloseProcessBeforeInstall { get; }
    public bool IsMsi { get; }
    public bool IsMsix { get; }
    public bool DeleteAfterInstall { get; }
    public bool IsUpdate { get; }
    public Uri ServiceUrl { get; } = null!;
    public string InstallExecutable { get; }
    public string DownloadLocation { get; } = null!;
    public SettingsModel Settings { get; }
}
