/*
 * Declares the uninstall-entry contract on top of ILocalApp, mostly settable raw registry values
 * plus read-only flags derived from them; in UninstallRegKey, setting RegKeyString opens the key,
 * and setting RegKey writes its name back.
 */
using Microsoft.Win32;

namespace ZalnoRia.InstalledApps.Models;

/// <summary>
/// Describes the values found on a software uninstall registry entry.
/// </summary>
public interface IUninstallRegKey : ILocalApp
{
    int EstimatedSize { get; set; }

    string? RegKeyString { get; set; }

    RegistryKey? RegKey { get; set; }

    string? DisplayIcon { get; set; }

    string? Size { get; set; }

    int Version { get; set; }

    int VersionMajor { get; set; }

    int VersionMinor { get; set; }

    string? InstallDate { get; set; }

    string? Contact { get; set; }

    string? InstallSource { get; set; }

    string? HelpLink { get; set; }

    string? HelpTelephone { get; set; }

    string? Readme { get; set; }

    string? URLInfoAbout { get; set; }

    string? URLUpdateInfo { get; set; }

    string? RegOwner { get; set; }

    string? RegCompany { get; set; }

    string? UninstallString { get; set; }

    string? QuietUninstallString { get; set; }

    string? ModifyPath { get; set; }

    string? RepairPath { get; set; }

    string? SettingsIdentifier { get; set; }

    int NoModify { get; set; }

    int NoRepair { get; set; }

    int NoRemove { get; set; }

    int NoElevateOnModify { get; set; }

    string? ProductID { get; set; }

    string? ReleaseType { get; set; }

    int SystemComponent { get; set; }

    int WindowsInstaller { get; set; }

    /// <summary>
    /// UninstallRegKey returns true only when SystemComponent equals 1, so other nonzero values
    /// count as false.
    /// </summary>
    bool IsSystemComponent { get; }

    bool IsWindowsInstaller { get; }

    string? ParentKeyName { get; set; }

    string? ParentDisplayName { get; set; }

    bool HasParent { get; }

    /// <summary>
    /// UninstallRegKey returns true for a parent, a key name that is KB plus digits after any GUID
    /// prefix, or a security update, rollup or hotfix ReleaseType.
    /// </summary>
    bool IsUpdate { get; }
}
