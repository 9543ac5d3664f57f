/*
 * Reasons passed to IAppListSynchronizer.DeferChangesAsync when app-list changes are deferred.
 */
namespace FENDANIA.App.Models;

public enum AppMutationReason
{
	BatchOperation,
	Install,
	Uninstall,
	Delete,
	RowMutation,
	SettingsChanged
}
