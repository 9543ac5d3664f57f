
namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// The remembered-app data for one install as the app experiences it (ADR-6, ADR-7):
/// what the user ignored, whether a restart is still pending, and when the version last
/// changed.
/// </summary>
/// <remarks>
/// This is the memory of the install, not the settings of one package operation. It is
/// resolved together with the local app and stays on it across update checks, refreshes
/// and app renames; only explicitly forgetting an app deletes it.
/// </remarks>
public sealed class RememberedState
{
	/// <summary>
	/// The state of an install nothing is remembered for.
	/// </summary>
	public static RememberedState Nothing => new RememberedState(new IgnoreUpdate());

	/// <summary>
	/// Defaults describe an install with nothing remembered: no restart pending, no last-updated
	/// time and no match.
	/// </summary>
	public RememberedState(IgnoreUpdate ignoreUpdate, bool restartRequired = false, DateTime? lastUpdated = null, MatchStrength matchedBy = MatchStrength.None)
	{
		IgnoreUpdate = ignoreUpdate;
		RestartRequired = restartRequired;
		LastUpdated = lastUpdated;
		MatchedBy = matchedBy;
	}

	/// <summary>
	/// What the user ignored for this exact install.
	/// </summary>
	public IgnoreUpdate IgnoreUpdate { get; }

	/// <summary>
	/// Whether this exact install requires a restart. Switches off when the operating
	/// system reports a new boot session (ADR-7).
	/// </summary>
	public bool RestartRequired { get; }

	/// <summary>
	/// When the install last reported a version change. What qi.cfg recorded collapses
	/// to "when we first saw it", but it is this moment that the
	/// <c>AutoSortAppsByUpdates</c> preference (ADR-12) actually reflects.
	/// </summary>
	public DateTime? LastUpdated { get; }

	/// <summary>
	/// How the observation that produced this state was bound to its remembered
	/// install (ADR-9). Diagnostic detail; drives how much the UI dares to show as
	/// attributed to this install.
	/// </summary>
	public MatchStrength MatchedBy { get; }

	/// <summary>
	/// True when the install is known only through observation, which is routine for an
	/// install the user never ignored or postponed and has no version-changed fact to
	/// keep (ADR-7). Nothing worth displaying.
	/// </summary>
	public bool IsNothing => MatchedBy == MatchStrength.None;

	/// <summary>
	/// The ignore is copied into a new object, so later changes to the record do not show through
	/// this state; a missing ignore becomes None.
	/// </summary>
	internal static RememberedState From(RememberedApp remembered, MatchStrength matchedBy)
	{
		var ignore = remembered.IgnoreUpdate;
		return new RememberedState(
			new IgnoreUpdate
			{
				IgnoreType = ignore?.IgnoreType ?? IgnoreVersionType.None,
				VersionToIgnore = ignore?.VersionToIgnore
			},
			restartRequired: remembered.RestartRequired,
			lastUpdated: remembered.LastUpdated,
			matchedBy: matchedBy);
	}
}
