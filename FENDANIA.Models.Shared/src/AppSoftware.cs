/*
 * Holds one installed app's identity, install flags and version. Each display version string is
 * kept with a parsed Version cache. Setting AppDisplayVersion parses it into AppVersion and
 * derives AppVersionFull from that. The read-only version properties parse again on read while
 * their cache is still null.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared;

public class AppSoftware
{
	#region Private variables
	private string? _appDisplayVersion;
	private Version? _appVersion;
	private Version? _appVersionFull;
	private string? _appExecDisplayVersion;
	private Version? _appExecVersion;
	#endregion
	#region Public Properties
	public string? AppName { get; set; }
	public string? AppDisplayName { get; set; }

	public string? AppDisplayVersion
	{
		get => _appDisplayVersion;
		set
		{
			// An unchanged value returns early, so the cached versions are not recomputed.
			if( _appDisplayVersion == value ) { return; }
			_appDisplayVersion = value;
			_appVersion = _appDisplayVersion.ToVersion();
			// Goes through the AppVersion property, so it works from the version that was just
			// parsed.
			_appVersionFull = AppVersion.GetFullVersion();
		}
	}
	[JsonIgnore]
	public Version? AppVersion => _appVersion ??= _appDisplayVersion?.ToVersion();
	[JsonIgnore]
	public Version? AppVersionFull => _appVersionFull ??= AppVersion?.GetFullVersion();

	public string AppExecDisplayVersion
	{
		// A null backing value reads as an empty string, so callers never get null here.
		get => _appExecDisplayVersion ?? string.Empty;
		set
		{
			// Unlike AppDisplayVersion there is no equality check, so every assignment parses the
			// string again.
			_appExecDisplayVersion = value;
			_appExecVersion = _appExecDisplayVersion.ToVersion();
		}
	}
	[JsonIgnore]
	public Version? AppExecVersion => _appExecVersion ??= AppExecDisplayVersion.ToVersion();

	public string? ExecPath { get; set; }

	public string? InstallKey { get; set; }

	public string? Publisher { get; set; }

	public InstallPlatformType Platform { get; set; }

	public short Lcid { get; set; }

	public bool IsMsi { get; set; }
	public bool IsPortable { get; set; }
	public bool IsCurrentUser { get; set; }
	#endregion
	#region Override Methods
	public override string ToString() => $"{AppName} {AppDisplayVersion} {Lcid} {Platform}";
	#endregion
}
