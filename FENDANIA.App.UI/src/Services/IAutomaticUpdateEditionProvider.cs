/*
 * Maps an executable path to the scheduled edition used for automatic updates.
 */
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateEditionProvider
{
    ScheduledEdition GetEdition(string applicationExecutablePath);
}
