/*
 * Looks up RememberedState by AppIdentity, singly or as a list, sets per-identity update, restart
 * and timestamp values, lists and forgets remembered apps, and exposes Flush.
 */
namespace FENDANIA.App.Models.RememberedApps;

public interface IRememberedAppStore
{
	public RememberedState Resolve(AppIdentity identity);
	/// <summary>
	/// The contract leaves the order and length of the returned list unspecified.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<RememberedState> ResolveAll(System.Collections.Generic.IReadOnlyList<AppIdentity> identities);
	public void SetIgnoreUpdate(AppIdentity identity, IgnoreVersionType ignoreType, System.Version versionToIgnore);
	public void SetRestartRequired(AppIdentity identity, bool restartRequired);
	public void SetLastUpdated(AppIdentity identity, System.DateTime whenUtc);
    public System.Collections.Generic.IReadOnlyList<RememberedApp> RememberedApps { get; }
	public void Forget(RememberedApp remembered);
    public void ForgetAll();
    public void Flush();
}
