using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.Models;

///<summary>C# counterpart to the React renderer's AppListSyncAdapter capability group
/// (SymeTra.QuickInstaller.React.Bridge/BridgeOperations.cs).
///
/// The supervisor only knows about opaque snapshots. The concrete adapter
/// provides deep snapshots and owns the mutation flag and raw-view
/// invalidation; the supervisor itself neither inspects nor broadcasts them
/// (ADR-20).</summary>
public interface IAppListSyncAdapter<TSnapshot>
{
	//<summary>Deep immutable snapshot of everything that influences the visible
	//result (ADR-1). The supervisor coalesces several source notifications into
	//exactly one capture (ADR-20).</summary>
	Task<TSnapshot> CaptureAsync(TSnapshot committedSnapshot, bool hasCommittedSnapshot, bool fullSync, CancellationToken cancellationToken);

	///<summary>Rebuilds and recommits the snapshot without changing
	/// IsLocalAppsRefreshing as a side effect. The committed snapshot is passed
	/// so a revalidating adapter can disambiguate ambiguous matches (AppListSync's
	/// reuse-over-create rule, ADR-20). The capture parameter stays available for
	/// a future adapter that chooses to use it instead; WindowsAppListSyncAdapter
	/// rebuilds from the current live EffectiveExtractedApps rather than reusing
	/// it (see that adapter's own comment).</summary>
	Task ApplyAsync(TSnapshot committedSnapshot, bool hasCommittedSnapshot, TSnapshot capturedSnapshot, bool fullSync, CancellationToken cancellationToken);

	///<summary>Notification after the revision was adopted and matching raw-view
	/// invalidations were triggered; the supervisor then calls
	/// NotifyStatusChanged(InstalledApps) separately. The revision applies to the
	/// snapshot restored from or persisted by the cache (ADR-1).</summary>
	Task OnCommittedAsync(long revision, TSnapshot committedSnapshot, CancellationToken cancellationToken);
}
