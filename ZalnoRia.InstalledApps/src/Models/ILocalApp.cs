/*
 * Declares the contract for a locally installed app: name, version, install location, size,
 * language and scope, plus MSIX package members whose default bodies return false, null, Unknown
 * or default, so implementers can omit them.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;

namespace ZalnoRia.InstalledApps.Models;

public interface ILocalApp
{
	#region core properties
	// General
	string AppName { get; set; }
	string DisplayName { get; set; }
	string InstallLocation { get; set; }
	string InstallExecutable { get; set; }
	FileVersionInfo ExecutableVersionInfo { get; }
	string DisplayVersion { get; set; }
	Version DisplayVersionFull { get; }
	PlatformType Platform { get; set; }
	string Publisher { get; set; }
	string Comments { get; set; }
	DateTime? InstallDateTime { get; set; }
	long AppSize { get; set; }
	int Language { get; set; }
	bool IsCurrentUser { get; }
	bool IsPortable { get; }
	bool IsMsi { get; }

	/// <summary>
	/// Defaults: null names and package data, not MSIX, unknown origin, default scope.
	/// </summary>
	public string DisplayNameVersion => null;

	// Folders
	public bool IsMsix => false;
	/// <summary>
	/// These default bodies are reachable only through an ILocalApp reference, not through the
	/// implementing class type.
	/// </summary>
	public string PackageFamilyName => null;
	public MsixOrigin MsixOrigin => MsixOrigin.Unknown;
	public Core.Common.InstallPackage.MsixRegistrationScope MsixRegistrationScope => default;
	#endregion
}
