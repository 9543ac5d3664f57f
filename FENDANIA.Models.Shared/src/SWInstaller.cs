/*
 * Describes one downloadable installer version of an app. It covers names, version, platform,
 * download size and hash, install options and the result of running the installer. The AppName and
 * Publisher setters split their value into lists and keep the first entry. AppDisplayVersion keeps
 * a parsed Version cache. Setting InstallExitCode works out IsValidExitCode from InstallOptions at
 * that moment, so the options must be in place first. IsCancelled and IsRebootRequired build on
 * that result. UpdateValues and UpdateInstallerValues copy refreshed fields from another installer
 * or a package.
 */
using ZalnoRia.Core.Common.InstallPackage;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared;

public class SWInstaller
{
	#region Private variables
	private Version? _appVersion;
	private Version? _appVersionFull;
	private string _appDisplayVersion = string.Empty;
	private long _installExitCode;
	private long _downloadSize;
	private string? _appName;
	private string? _publisher;
	#endregion

	public List<string> AppNames { get; set; } = new( 0 );
	public List<string> Publishers { get; set; } = new( 0 );

	public InstallPackageOptions InstallOptions { get; set; } = new();

	public SWInstaller() { }
	/// <summary>
	/// AppDisplayName gets the raw argument while AppName goes through the splitting setter, so the
	/// two differ when the argument holds several names. Platforms defaults to x86.
	/// </summary>
	public SWInstaller( string appName, string publisher, string version, VersionSeparationType versionSeparation = VersionSeparationType.None ) : this()
	{
		AppName = AppDisplayName = appName;
		Publisher = publisher;
		AppDisplayVersion = version;
		VersionSeparation = versionSeparation;
		Platforms = InstallPlatformType.x86;
	}

	public void UpdateValues( SWInstaller swInst )
	{
		// Assigning DownloadSize already derives DownloadFileSize. The line after it then
		// overwrites that with the source's own text.
		this.HashValue = swInst.HashValue;
		this.AppDisplayName = swInst.AppDisplayName;
		this.AppDisplayVersion = swInst.AppDisplayVersion;
		this.DownloadSize = swInst.DownloadSize;
		this.DownloadFileSize = swInst.DownloadFileSize;
	}

	/// <summary>
	/// Takes the refreshed download values of the package: version and installer file when given,
	/// size, content hash and last update check.
	/// </summary>
	public void UpdateInstallerValues( SWPackage package )
	{
		// Size, content hash and last check date are copied even when they are zero or null. Only
		// the version and the installer file keep their old values when the package leaves them
		// empty.
		if ( !string.IsNullOrEmpty( package.AppDisplayVersion ) )
			this.AppDisplayVersion = package.AppDisplayVersion;
		if ( !string.IsNullOrEmpty( package.InstallerFile ) )
			this.InstallerFile = package.InstallerFile;
		this.DownloadSize = package.DownloadSize;
		this.ContentHash = package.ContentHash;
		this.PackageLastUpdateCheck = package.PackageLastUpdateCheck;
	}

	public Guid PackageUid { get; set; }
	public string? AppName
	{
		get => _appName;
		set
		{
			AppNames = value.SplitList();
			// An empty split leaves AppName as an empty string, whereas Publisher becomes null in
			// the same case.
			_appName = AppNames.FirstOrDefault() ?? string.Empty;
		}
	}
	public string? AppDisplayName { get; set; }
	public string AppDisplayVersion
	{
		get => _appDisplayVersion;
		set
		{
			// An unchanged value returns early, so both version caches stay as they are.
			if( _appDisplayVersion == value ) { return; }
			_appDisplayVersion = value;
			_appVersion = _appDisplayVersion.ToVersion();
			_appVersionFull = AppVersion.GetFullVersion();
		}
	}
	[JsonIgnore]
	public Version? AppVersion => _appVersion ??= _appDisplayVersion?.ToVersion();
	[JsonIgnore]
	public Version? AppVersionFull => _appVersionFull ??= AppVersion?.GetFullVersion();
	public VersionSeparationType VersionSeparation { get; set; }
	public bool IsCurrentUserOnly { get; set; }
	/// <summary>
	/// The two values are joined with a single space even when either one is empty.
	/// </summary>
	public string AppDisplayNameAndVersion => $"{this.AppDisplayName} {this.AppDisplayVersion}";

	public string? Publisher
	{
		get => _publisher;
		set
		{
			Publishers = value.SplitList();
			_publisher = Publishers.FirstOrDefault();
		}
	}
	public string? DisplayPublisher { get; set; }
	public InstallPlatformType Platforms { get; set; }
	public string? ExecPath { get; set; }
	public string? VersionFilePath { get; set; }
	public bool UseExecAsDisplayVersion { get; set; }
	public VersionInfoEnum UseExecutableVersion { get; set; }
	public bool MatchOnDisplayNameVersion { get; set; }
	public bool MatchOnProductVersion { get; set; }
	public VersionInfoEnum AppVersionInfo { get; set; }
	public long DownloadSize
	{
		get => _downloadSize;
		set
		{
			_downloadSize = value;
			// DownloadFileSize has a private setter, so this is the only path that changes it
			// apart from UpdateValues.
			DownloadFileSize = _downloadSize.ToFileSize();
		}
	}
	public string? DownloadFileSize { get; private set; }
	public string? InstallerFile { get; set; }
	/// <summary>
	/// LCID 0 adds nothing to the file name; LCID 1033 adds "_1033".
	/// </summary>
	private string LCIDFilePart => LCID == 0 ? String.Empty : "_" + LCID;
	/// <summary>
	/// AppName "Foo", version "1.2", platform x86 and LCID 1033 give "Foo_1.2_x86_1033" followed by
	/// the extension from InstallerFile. Any character not allowed in a file name becomes '_'.
	/// </summary>
	public string InternalInstallerFile => $"{AppName}_{AppDisplayVersion}_{Platforms}{LCIDFilePart}{InstallerFile.GetExtension()}".ReplaceIllegalFileNameChars( '_' );
	/// <summary>Where the installer is downloaded to in <paramref name="folder"/>.</summary>
	public string GetDownloadFileName( string folder ) => Path.Combine( folder, InternalInstallerFile );
	public DateTime? PackageLastUpdateCheck { get; set; }
	public DateTime? PackageLastModified { get; set; }
	public string? AppLogoUrl { get; set; }
	public string? Description { get; set; }
	public string? ShortDescription { get; set; }
	public string? DescriptionUrl { get; set; }
	public short LCID { get; set; }
	public short DisplayLCID { get; set; }
	public bool IsBeta { get; set; }
	public bool IsPortable { get; set; }

	public long InstallExitCode
	{
		get => _installExitCode;
		// When ValidExitCodes has entries, an exit code is valid only if it is listed: with {0,
		// 3010}, code 3010 is valid. When the list is empty, only 0 is valid. The result is
		// stored, so later changes to InstallOptions do not update it.
		set { _installExitCode = value; IsValidExitCode = !InstallOptions.ValidExitCodes.IsEmpty() ? InstallOptions.ValidExitCodes.Any( x => x == _installExitCode ) : _installExitCode == 0; }
	}
	public bool IsValidExitCode { get; private set; }
	/// <summary>
	/// Needs an invalid exit code that also appears in CancelExitCodes.
	/// </summary>
	public bool IsCancelled => !IsValidExitCode && InstallOptions.CancelExitCodes?.Any( x => x == InstallExitCode ) == true;
	/// <summary>
	/// With RebootExitCode 3010 and an empty valid list, exit code 3010 is invalid and so reports a
	/// reboot. Listing 3010 as valid would stop it from reporting one.
	/// </summary>
	public bool IsRebootRequired => !IsValidExitCode && InstallOptions.RebootExitCode != 0 && InstallOptions.RebootExitCode == InstallExitCode;
	public short SoftwareCategoryId { get; set; }
	public LicenseTypeEnum LicenseTypeId { get; set; }
	public List<SWRelatedApp> RelatedInstalledApps { get; set; } = new();
	public bool? IsMsi { get; set; }
	/// <summary>
	/// UpdateValues copies this value, while UpdateInstallerValues copies ContentHash instead.
	/// </summary>
	public string? HashValue { get; set; }
	/// <summary>The hash of the package file (SHA-256, or the retired MD5); null when not known.</summary>
	public ContentHash? ContentHash { get; set; }
	public InstallPackageType InstallerType { get; set; }
	public bool IsWebInstaller { get; set; }

	/// <summary>
	/// GetInstallSwitch reads InstallOptions.IsSilentDisabled, not this property.
	/// </summary>
	public bool IsSilentDisabled { get; set; }
	public bool UseAppIconUrl { get; set; }
	public bool HasError { get; set; }
	public string? ErrorMessage { get; set; }
	public Guid? SubmitUid { get; set; }
	public PackageType PackageType { get; set; }
	public DisplayPackageType DisplayPackageType { get; set; }
	public bool IsMsix => DisplayPackageType == DisplayPackageType.Msix;
	public string? PackageFamilyName { get; set; }
	public InstallScopeType InstallScope { get; set; }
	/// <summary>Enabled installers are offered; the catalog keeps the others for its own use.</summary>
	public SWInstallerStatusEnum Status { get; set; }
	/// <summary>The service's update verdict for the app it was matched to: null when it gave none.</summary>
	public bool? UpdateVerdict { get; set; }
	public UpdateKind UpdateKind { get; set; }
	public bool IsSuperseded { get; set; }
	public override string ToString() => $"{AppName} {AppDisplayVersion} {Platforms} {LCID} Portable={IsPortable} Beta={IsBeta} Switch={InstallOptions.SilentSwitch}";
}
