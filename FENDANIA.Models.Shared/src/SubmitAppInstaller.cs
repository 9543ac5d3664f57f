/*
 * Carries a user's submission of a new app installer. It holds descriptive fields, switches,
 * review status and one download URL per platform, which is checked by the data annotations on
 * SubmitAppInstallPlatform.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace FENDANIA.Models.Shared;

public class SubmitAppInstaller
{
	public string? UserEmail { get; set; }
	public string? AppName { get; set; }
	public string? DisplayName { get; set; }
	public string? DisplayVersion { get; set; }
	public string? Publisher { get; set; }
	public short Lcid { get; set; }
	public bool IsPortable { get; set; }
	public bool IsBeta { get; set; }
	public bool IsMsi { get; set; }
	public string? SilentSwitch { get; set; }
	public string? SilentUninstallSwitch { get; set; }

	public string? ExecPath { get; set; }
	public string? AppLogoUrl { get; set; }
	public string? DescriptionUrl { get; set; }
	public string? Description { get; set; }
	public string? ShortDescription { get; set; }
	/// <summary>
	/// Starts as Guid.Empty rather than null, so a check for null alone does not detect an unset
	/// value.
	/// </summary>
	public Guid? SubmittedUid { get; set; } = Guid.Empty;
	public int CategoryId { get; set; }
	public LicenseTypeEnum LicenseTypeId { get; set; }
	public bool IsCurrentUserOnly { get; set; }
	public DateTime AddedDate { get; set; }
	public SubmitStatusEnum? SubmitStatus { get; set; }
	public string? StatusNotes { get; set; }

	/// <summary>
	/// The capacity of two only sizes the list at the start; it sets no limit on entries.
	/// </summary>
	public List<SubmitAppInstallPlatform> InstallPlatforms { get; set; } = new( 2 );
}

public class SubmitAppInstallPlatform
{
	public InstallPlatformType Platform { get; set; }
	/// <summary>
	/// DataAnnotations validation requires the URL, caps it at 512 characters and checks that it is
	/// URL-shaped. "Download Url" is its display label.
	/// </summary>
	[Required, StringLength( 512 ), Display( Name = "Download Url" ), Url]
	public string? DownloadUrl { get; set; }
}
