/*
 * Declares one method that returns a DateTime for the boot time.
 */
namespace FENDANIA.App.Models.RememberedApps;

public interface IBootSessionProvider
{
    System.DateTime GetBootTimeUtc();
}
