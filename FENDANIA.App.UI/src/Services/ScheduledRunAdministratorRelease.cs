/*
 * Releases privileged access after a scheduled run, unless it should be kept until the quick
 * installer closes. The release only happens while an idle lease can be acquired, and that lease
 * is held across the call. The result is true only when ReleaseAsync ran.
 */
namespace FENDANIA.App.UI.Services;

public static class ScheduledRunAdministratorRelease
{
    public static async Task<bool> ReleaseAfterRunAsync(
        bool keepAdministratorAccessUntilQuickInstallerCloses,
        IForegroundActivityGate activity,
        IPrivilegedOperationClient client)
    {
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(client);

        if (keepAdministratorAccessUntilQuickInstallerCloses)
        {
            return false;
        }

        var idle = activity.TryAcquireIdleLease();
        try
        {
            if (idle is null)
            {
                return false;
            }

            await client.ReleaseAsync().ConfigureAwait(false);
            return true;
        }
        finally
        {
            idle?.Dispose();
        }
    }
}
