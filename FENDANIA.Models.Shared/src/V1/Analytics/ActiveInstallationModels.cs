namespace FENDANIA.Models.Shared.V1.Analytics;

/// <summary>
/// Request body for an opt-in active-installation UTC activity day. There is intentionally no user, workspace,
/// prompt, project, file, telemetry, IP, error, or session field, and the client cannot supply the counted UTC date.
/// </summary>
public sealed record ActiveInstallationActivityRequest(
	string AnalyticsIdentifier,
	string ProductVersion,
	AnalyticsReleaseChannel ReleaseChannel,
	int OsMajor,
	AnalyticsArchitecture Architecture,
	AnalyticsActivity Activity);

/// <summary>
/// Response body for an activity submission.
/// </summary>
public sealed record ActiveInstallationActivityResponse(
	bool Accepted,
	System.DateOnly ActivityDateUtc);

/// <summary>
/// Request body for deleting the stored analytics pseudonym.
/// </summary>
public sealed record ActiveInstallationDeleteRequest(string AnalyticsIdentifier);

/// <summary>
/// Response body for an analytics deletion.
/// </summary>
public sealed record ActiveInstallationDeleteResponse(bool Deleted);
