/*
 * One method migrates into a given RememberedAppsDocument and returns a MigrationReport.
 */
namespace FENDANIA.App.Models.RememberedApps;

public interface IRememberedAppMigration
{
	public MigrationReport MigrateInto(RememberedAppsDocument document);
}
