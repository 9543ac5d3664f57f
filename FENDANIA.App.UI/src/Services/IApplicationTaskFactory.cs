/*
 * Creates an application task; arguments default to null and runAtLogon defaults to false.
 */
namespace FENDANIA.App.UI.Services;

public interface IApplicationTaskFactory
{
    IApplicationTask Create(bool isRunAdmin, string author, string taskName, string description, string? arguments = null, bool runAtLogon = false);
}
