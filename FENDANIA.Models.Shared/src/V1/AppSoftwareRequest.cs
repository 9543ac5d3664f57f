/*
 * Request model describing one piece of software by name, key, several version strings, publisher,
 * platform, language and package type. Most values are init-only, but the two version strings can
 * be set later, and the executable version is parsed from its display string and cached.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.IO;
namespace FENDANIA.Models.Shared.V1
{
	public class AppSoftwareRequest
	{
		private string _appDisplayVersion;
		private string _appExecDisplayVersion;
		private Version _appExecVersion;
		[Required]
		public string AppName { get; init; }
		public string AppDisplayName { get; init; }
		public Guid AppKey { get; init; }
		public string AppDisplayVersion
		{
			get => _appDisplayVersion;
			set
			{
				if (_appDisplayVersion == value)
					return;
				_appDisplayVersion = value;
			}
		}
		/// <summary>
		/// Setting the display version reparses it at once, keeping the cached AppExecVersion in
		/// step with the text.
		/// </summary>
		public string AppExecDisplayVersion { get => _appExecDisplayVersion; set { _appExecDisplayVersion = value; _appExecVersion = _appExecDisplayVersion.ToVersion(false); } }
		public string AppExecProductVersion { get; init; }
		public string AppExecDescriptionVersion { get; init; }
		public string DisplayNameVersion { get; init; }
		[JsonIgnore]
		public Version AppExecVersion => _appExecVersion ?? (_appExecVersion = AppExecDisplayVersion?.ToVersion(false));
		public string Publisher { get; init; }
		public InstallPlatformType Platform { get; init; }
		public int Lcid { get; init; }
		public DisplayPackageType PackageType { get; init; }
		public bool IsCurrentUser { get; init; }
		/// <summary>
		/// " CurrentUser" is appended only for per-user installs; the other values are separated by
		/// single spaces.
		/// </summary>
		public override string ToString() => $"{AppName} {AppDisplayVersion} {Lcid} {Platform} {PackageType}{(IsCurrentUser ? " CurrentUser" : string.Empty)}";
	}
}
