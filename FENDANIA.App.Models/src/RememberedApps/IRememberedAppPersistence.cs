/*
 * Load produces a RememberedAppsDocument, and Save takes one to store.
 */
namespace FENDANIA.App.Models.RememberedApps;

public interface IRememberedAppPersistence
{
	public RememberedAppsDocument Load();
	public void Save(RememberedAppsDocument document);
}
