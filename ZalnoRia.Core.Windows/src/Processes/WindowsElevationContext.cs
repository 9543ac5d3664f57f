using ZalnoRia.Core.Windows.Helpers;

namespace ZalnoRia.Core.Windows.Processes;

/// <summary>Reports whether the current process runs elevated.</summary>
public sealed class WindowsElevationContext : IElevationContext
{
    /// <summary>
    /// Read on every access, not cached.
    /// </summary>
    public bool IsElevated => ElevationHelper.IsRunningAsAdmin;
}
