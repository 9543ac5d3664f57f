namespace FENDANIA.App.Models;

/// <summary>
/// Identifies why an update check may now produce a different decision for an app row.
/// </summary>
public enum UpdateRefreshReason
{
	/// <summary>
	/// The check was explicitly requested for this installed app.
	/// </summary>
	ExplicitUserCheck,

	/// <summary>
	/// A full update pass replaced the local inventory and selected this installed app.
	/// </summary>
	FullUpdateCheck,

	/// <summary>
	/// A refresh changed which local app this row represents.
	/// </summary>
	ObservedLocalVersionChange,

	/// <summary>
	/// The ignored-version rule changed for this installed app.
	/// </summary>
	IgnoreRuleChanged,

	/// <summary>
	/// A server response arrived without identifying the failed request.
	/// </summary>
	ResponseDerivedCorrection,

	/// <summary>
	/// An install operation needs to verify whether the target is now visible locally.
	/// </summary>
	PostInstallVerification,

	/// <summary>
	/// A scheduled automatic-update run checks the app.
	/// </summary>
	AutomaticUpdate,

	/// <summary>
	/// Enrichment of the app's paths finished; only the enriched rows are checked again.
	/// </summary>
	AfterEnrichment,

	/// <summary>
	/// A queued re-enrichment of one row runs once the list is idle.
	/// </summary>
	TargetedReenrichment
}
