using System.Security.Principal;

namespace ZalnoRia.Core.Windows.Helpers;

public static class ElevationHelper
{
    /// <summary>True when the process token is in the Administrators group, i.e. runs elevated.</summary>
    public static bool IsRunningAsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
