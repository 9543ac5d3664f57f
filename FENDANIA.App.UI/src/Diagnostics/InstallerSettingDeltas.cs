namespace FENDANIA.App.UI.Diagnostics;

/// <summary>Setting changes requested through the installer; a <see langword="null"/> value leaves the setting unchanged.</summary>
/// <param name="DiagnosticSharing">Desired diagnostic-log sharing; <see langword="null"/> means unchanged.</param>
/// <param name="UsageAnalytics">Desired analytics sharing; independent from diagnostic sharing.</param>
/// <param name="AutoStart">Desired tray auto-start association; not the diagnostic sharing setting.</param>
/// <param name="ScheduledCheck">Desired interval scheduler state.</param>
/// <param name="UpdateInstalledApps">Desired automatic installed-application updates.</param>
/// <param name="UpdatePortableApps">Desired automatic portable-application updates.</param>
/// <param name="ScheduledTime">Desired nightly schedule time.</param>
/// <param name="OnlyWhenIdle">Desired nightly idle condition.</param>
/// <param name="AcceptEula">Whether the licence agreement was accepted.</param>
public sealed record InstallerSettingDeltas(
    bool? DiagnosticSharing,
    bool? UsageAnalytics,
    bool? AutoStart,
    bool? ScheduledCheck,
    bool? UpdateInstalledApps,
    bool? UpdatePortableApps,
    TimeOnly? ScheduledTime = null,
    bool? OnlyWhenIdle = null,
    bool AcceptEula = false)
{
    /// <summary>Gets whether either sharing audience has a modified value.</summary>
    public bool HasSharingDelta => DiagnosticSharing is not null || UsageAnalytics is not null;

    /// <summary>Gets whether any scheduled-update value is modified.</summary>
    public bool HasScheduledUpdateDelta =>
        ScheduledCheck is not null ||
        UpdateInstalledApps is not null ||
        UpdatePortableApps is not null ||
        ScheduledTime is not null ||
        OnlyWhenIdle is not null;
}
