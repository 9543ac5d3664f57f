/*
 * Six possible dispositions of an installed app's list membership.
 */
namespace FENDANIA.App.Models
{
    public enum InstalledAppMembershipDisposition
    {
        Unchanged,
        Refreshed,
        Rebound,
        Removed,
        OperationRetained,
        Ambiguous
    }
}
