using System;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.Models;

///<summary>C# counterpart to the React renderer's AppListSyncSupervisor
/// capability (SymeTra.QuickInstaller.React.Bridge/BridgeOperations.cs).
///
/// Serializes reconciliation, manual full synchronization (ADR-18) and cache
/// commits for local apps, merges apps requests that arrive in the meantime
/// and makes the actual sync thread visible through
/// MyScreen.NotifyStatusChanged(Target.InstalledApps) (ADR-20).</summary>
public interface IAppListSynchronizer : IAsyncDisposable
{
	///<summary>Triggers a full reconciliation in the background. Multiple triggers
	/// arriving while a purposefully in-flight request merge into exactly one
	/// SyncCycle (ADR-20).</summary>
	void NotifySourceDirty();

	///<summary>Reconciles only if there is nothing to reconcile yet (initial load).</summary>
	Task ReconcileAsync(CancellationToken cancellationToken);

	///<summary>Manual full repair (ADR-18): a request already in flight has to
	/// complete first (ADR-20), then the next audited pass runs unconditionally.</summary>
	Task FullSyncAsync(CancellationToken cancellationToken);

	///<summary>While the returned scope is alive, sync triggers entered or pushed
	/// by change callbacks of an operation only merge a single stored full sync
	/// pass (ADR-20). Releasing flushes the deferred pass and discards stale row
	/// data when needed.</summary>
	ValueTask<IAsyncDisposable> DeferChangesAsync(AppMutationReason reason, CancellationToken cancellationToken);

	///<summary>Waits for the current sync pass. Page.ComponentWillUnmount uses
	/// this before hide/unload so an in-flight request is not dropped silently
	/// (the old 2-second delay masked that).</summary>
	Task FlushAsync(CancellationToken cancellationToken);
}
