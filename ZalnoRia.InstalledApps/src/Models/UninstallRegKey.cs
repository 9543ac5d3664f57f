using ZalnoRia.Core;
using ZalnoRia.Core.Windows.Registry;
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace ZalnoRia.InstalledApps.Models;

/// <summary>
/// Represents an installed application as configured on a software uninstall registry entry.
/// </summary>
public class UninstallRegKey :
    ILocalApp,
    IUninstallRegKey
{
    private string? _regKeyString;

    private RegistryKey? _regKey;

    private string? _installLocation;

    private string? _displayVersion;

    private Version? _displayVersionFull;

    private bool? _isUpdate;

    /// <summary>
    /// Gets or sets the string representation of <see cref="RegKey"/>.
    /// </summary>
    public string? RegKeyString
    {
        // The string and the key stay in step. Setting either one also updates the other, so a
        // caller should set only one of them.
        get => _regKeyString;
        set
        {
            // Guards against reopening the registry key when the same path is assigned again.
            if (_regKeyString == value) return;
            _regKeyString = value;
            // A null or empty path clears RegKey. Otherwise the key is opened without write access
            // (false) in the default registry view.
            RegKey = !string.IsNullOrEmpty(_regKeyString)
                ? _regKeyString.OpenRegKey(false, RegistryView.Default, "")
                : null;
        }
    }

    /// <summary>
    /// Gets or sets the software uninstall registry entry in the target registry view.
    /// </summary>
    public RegistryKey? RegKey
    {
        get => _regKey;
        set
        {
            // Assigning null clears only the key. The old path stays in _regKeyString, so
            // RegKeyString can still show a key that is no longer held.
            _regKey = value;
            if (_regKey != null)
            {
                // Uses the key's full name, starting at its hive, so RegKeyString round-trips
                // through OpenRegKey.
                _regKeyString = _regKey.Name;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether this instance represents an application installed for the current user.
    /// </summary>
    /// <value>
    ///   <see langword="true" /> if the current object is installed for the current user; otherwise, <see langword="false" />.
    /// </value>
    public bool IsCurrentUser
    {
        // False when no key is open, because null never equals CurrentUser.
        get => RegKey?.GetRegHive() == RegistryHive.CurrentUser;
    }

    /// <summary>
    /// Gets or sets the name of this application.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets version of this application; also, sets the <see cref="DisplayVersionFull"/> value according to the number
    /// of common version digits found in the <see cref="DisplayVersion"/>;
    /// </summary>
    public string? DisplayVersion
    {
        get => _displayVersion;
        set
        {
            // Stores the parsed version text and writes the parsed Version through the out field.
            // The next line widens that Version to its full form, so DisplayVersionFull always
            // reflects the most recent set.
            _displayVersion = value.GetVersion(out _displayVersionFull);
            _displayVersionFull = _displayVersionFull.GetFullVersion();
        }
    }

    /// <summary>
    /// Gets full version of this application
    /// </summary>
    public Version? DisplayVersionFull
    {
        get => _displayVersionFull;
    }

    /// <summary>
    /// Gets or sets an icon filename with any of the following extensions: .ico, .exe, .icl, .dll; e.g., "setup.exe".
    /// </summary>
    public string? DisplayIcon { get; set; }

    /// <summary>
    /// Gets or sets an estimated size of this application in kilobytes.
    /// </summary>
    /// <remarks>
    /// If <see cref="EstimatedSize"/> is zero, then the application may contain a custom method
    /// for determining the estimated size of the application.
    /// </remarks>
    /// <seealso cref="AppSize"/>
    public int EstimatedSize { get; set; }

    /// <summary>
    /// String value indicating the size of this application.
    /// </summary>
    public string? Size { get; set; }

    /// <summary>
    /// Gets or sets the version of the uninstall sub key which may or may not be in use by any given version of Windows.
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// Gets or sets major version of this application.
    /// </summary>
    public int VersionMajor { get; set; }

    /// <summary>
    /// Gets or sets minor version of this application.
    /// </summary>
    public int VersionMinor { get; set; }

    /// <summary>
    /// Gets or sets date of application install in the format "YYYYMMDD"; e.g., "19640112".
    /// </summary>
    public string? InstallDate { get; set; }

    /// <summary>
    /// Gets or sets publisher name of this application.
    /// </summary>
    public string? Publisher { get; set; }

    /// <summary>
    /// Gets or sets contact information for support for this application.
    /// </summary>
    public string? Contact { get; set; }

    /// <summary>
    /// Gets or sets additional comments for this application.
    /// </summary>
    public string? Comments { get; set; }

    /// <summary>
    /// Gets or sets the location on disk where this application installs into; also trims off any trailing quote/slash characters.
    /// </summary>
    public string? InstallLocation
    {
        get => _installLocation;
        // Strips quotes, spaces and backslashes from both ends, so "\"C:\\App\\\" " is stored as
        // C:\App. A null value stays null.
        set => _installLocation = value?.Trim(['"', ' ', '\\']);
    }

    public string? InstallSource { get; set; }

    /// <summary>
    /// Gets or sets Help URL for this application.
    /// </summary>
    public string? HelpLink { get; set; }

    /// <summary>
    /// Gets or sets the help telephone.
    /// </summary>
    public string? HelpTelephone { get; set; }

    public string? Readme { get; set; }

    /// <summary>
    /// Gets or sets URL to this application's information.
    /// </summary>
    public string? URLInfoAbout { get; set; }

    /// <summary>
    /// Gets or sets the URL update information.
    /// </summary>
    public string? URLUpdateInfo { get; set; }

    /// <summary>
    /// Gets or sets a value indicating owner of this application.
    /// </summary>
    public string? RegOwner { get; set; }

    /// <summary>
    /// Gets or sets a value indicting company owner of this application.
    /// </summary>
    public string? RegCompany { get; set; }

    /// <summary>
    /// Gets or sets an application size in bytes.
    /// </summary>
    /// <remarks>
    /// This may be filled in by an application to provide the default <see cref="EstimatedSize"/> value.
    /// </remarks>
    /// <seealso cref="EstimatedSize"/>
    public long AppSize { get; set; }

    /// <summary>
    /// Gets or sets a value indicating the language identifier.
    /// </summary>
    /// <remarks>
    /// This only applies to applications compiled using the Microsoft Installer application. Other application
    /// installs may or may not use the language ID.
    /// </remarks>
    public int Language { get; set; }

    /// <summary>
    /// Gets or sets an uninstall command line for this application.
    /// </summary>
    public string? UninstallString { get; set; }

    /// <summary>
    /// Gets or sets a silent uninstall command line for this application.
    /// </summary>
    /// <remarks>
    /// The silent uninstall command line is only for Setup.exe uninstalls. Remove all command line references to user interface,
    /// force a restart, and suppress reboot. Ensure that the QuietUninstallString registry entry is listed to avoid incorrectly
    /// reporting an unsuccessful uninstallation in Add or Remove Programs.
    /// </remarks>
    public string? QuietUninstallString { get; set; }

    /// <summary>
    /// Gets or sets a value used to firstly modify an application.
    /// </summary>
    /// <remarks>
    /// If not specified, the uninstall key owner must still use the <see cref="UninstallString"/>
    /// registry entry. See the Restart the Setup Program section for an example.
    /// </remarks>
    public string? ModifyPath { get; set; }

    /// <summary>
    /// Gets or sets a value used to firstly repair an application.
    /// </summary>
    /// <remarks>
    /// If not specified, the uninstall key owner must still use the <see cref="UninstallString"/>
    /// registry entry to provide a repair process.
    /// </remarks>
    public string? RepairPath { get; set; }

    /// <summary>
    /// Gets or sets an application-defined identifier.
    /// </summary>
    /// <remarks>
    /// This identifier is used to find information about a product that was installed to the current user. The idenfier is provided by the application
    /// and the format and content is defined by the application creator. Normally, this value will be null.
    /// </remarks>
    public string? SettingsIdentifier { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the uninstall key has the option to modify.
    /// </summary>
    /// <remarks>
    /// A value of 1 means "true"; any other value means "false".
    /// </remarks>
    public int NoModify { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the uninstall key has the option to repair.
    /// </summary>
    /// <remarks>
    /// A value of 1 means "true"; any other value means "false".
    /// </remarks>
    public int NoRepair { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the uninstall key has the option to remove.
    /// </summary>
    /// <remarks>
    /// A value of 1 means "true"; any other value means "false".
    /// </remarks>
    public int NoRemove { get; set; }

    /// <summary>
    /// Gets or sets whether the uninstall key requires elevation modify.
    /// </summary>
    /// <remarks>
    /// A value of 1 means "true"; any other value means "false".
    /// </remarks>
    /// <value>
    /// The no elevate on modify.
    /// </value>
    public int NoElevateOnModify { get; set; }

    /// <summary>
    /// Gets or sets a unique product identifier; normally a GUID value.
    /// </summary>
    /// <remarks>
    /// The GUID value is also reflected in the uninstall subkey.
    /// </remarks>
    public string? ProductID { get; set; }

    /// <summary>
    /// Gets or sets a value which may appear in non-Microsoft uninstall keys.
    /// </summary>
    /// <value>
    /// The release <see cref="string"/> type.
    /// </value>
    public string? ReleaseType { get; set; }

    /// <summary>
    /// Gets or sets whether this application is a system component.
    /// </summary>
    public int SystemComponent { get; set; }

    /// <summary>
    /// Gets or sets a value determining a Windows Installer application.
    /// </summary>
    /// <value>
    /// Whether this application installs via Windows Installer?
    /// </value>
    public int WindowsInstaller { get; set; }

    /// <summary>
    /// Gets a value indicating whether this application is a system component.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is system component; otherwise, <c>false</c>.
    /// </value>
    public bool IsSystemComponent => SystemComponent == 1;

    /// <summary>
    /// Gets a value indicating whether this application installs via Windows Installer.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is Windows Installer installed; otherwise, <c>false</c>.
    /// </value>
    public bool IsWindowsInstaller => WindowsInstaller == 1;

    /// <summary>
    /// Gets or sets the parent key name.
    /// </summary>
    public string? ParentKeyName { get; set; }

    /// <summary>
    /// Gets or sets the display name of the parent application.
    /// </summary>
    public string? ParentDisplayName { get; set; }

    /// <summary>
    /// Gets a value indicating whether this instance has parent application or key.
    /// </summary>
    public bool HasParent => !string.IsNullOrEmpty(ParentKeyName) || !string.IsNullOrEmpty(ParentDisplayName);

    /// <summary>
    /// Gets a value indicating whether this instance is software update.
    /// </summary>
    public bool IsUpdate
    {
        get
        {
            // A parent link always wins and is never cached, so later changes to ParentKeyName or
            // ParentDisplayName take effect immediately.
            if (HasParent)
            {
                return true;
            }

            // The result is cached on the first evaluation without a parent. Later changes to
            // ReleaseType or RegKey are not reflected afterwards.
            if (_isUpdate.HasValue)
            {
                return _isUpdate.Value;
            }

            var releaseType = ReleaseType ?? string.Empty;
            // Only the last segment of the key path is examined. A missing key yields an empty
            // name, which is never classed as a KB update.
            var keyName = RegKey?.Name.GetAfterLastString("\\") ?? string.Empty;
            var guid = keyName.GetGuid() ?? string.Empty;
            // Drops a leading GUID and any dots around it. For example, "{GUID}.KB123456" becomes
            // "KB123456"; a name that is only a GUID is left as is.
            if (!string.IsNullOrEmpty(guid) && guid.Length < keyName.Length)
            {
                keyName = keyName[guid.Length..].Trim('.');
            }
            // Matches "KB" followed by digits. The false argument is passed to StartsWithX, and
            // IsNumericOnly sees the text after the first two characters, e.g. "123456".
            var isKbUpdate = keyName.StartsWithX("KB", false)
                             && keyName[2..].IsNumericOnly();

            _isUpdate = isKbUpdate || HasParent
                            || releaseType.EqualsX("Security Update")
                            || releaseType.EqualsX("Update Rollup")
                            || releaseType.EqualsX("Hotfix");

            return _isUpdate.Value;
        }
    }

    /// <summary>
    /// Gets or sets the name of this application.
    /// </summary>
    public string? AppName { get; set; }

    /// <summary>
    /// Gets or sets the executable file of this application.
    /// </summary>
    public string? InstallExecutable { get; set; }

    /// <summary>
    /// Gets the version information of the executable file.
    /// </summary>
    public FileVersionInfo? ExecutableVersionInfo { get; }

    /// <summary>
    /// Gets or sets the platform of this application.
    /// </summary>
    public PlatformType Platform { get; set; }

    /// <summary>
    /// Gets or sets the install date and time of this application.
    /// </summary>
    public DateTime? InstallDateTime { get; set; }

    /// <summary>
    /// Gets a value indicating whether this application is portable.
    /// </summary>
    public bool IsPortable { get; }

    /// <summary>
    /// Gets a value indicating whether this application installs via Windows Installer.
    /// </summary>
    public bool IsMsi => IsWindowsInstaller;
}
