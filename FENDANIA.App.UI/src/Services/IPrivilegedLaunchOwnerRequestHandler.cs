/*
 * Handles a privileged launch owner request that arrives as a string message.
 */
namespace FENDANIA.App.UI.Services;

public interface IPrivilegedLaunchOwnerRequestHandler
{
    PrivilegedLaunchOwnerHandlingResult Handle(
        string message);
}
