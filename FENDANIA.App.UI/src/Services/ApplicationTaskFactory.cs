/*
 * Creates application task objects by passing each argument unchanged to the ApplicationTask
 * constructor; arguments defaults to null and runAtLogon to false.
 */
namespace FENDANIA.App.UI.Services
{
    public sealed class ApplicationTaskFactory : IApplicationTaskFactory
    {
        public IApplicationTask Create(bool isRunAdmin, string author, string taskName, string description, string? arguments = null, bool runAtLogon = false)
        {
            return new ApplicationTask(
                isRunAdmin,
                author,
                taskName,
                description,
                arguments,
                runAtLogon);
        }
    }
}
