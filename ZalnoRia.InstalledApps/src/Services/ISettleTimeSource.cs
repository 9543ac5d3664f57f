using System;


namespace ZalnoRia.InstalledApps.Services;

/// <summary>Platform abstraction for scheduling deferred callbacks post-settle.</summary>
internal interface ISettleTimeSource
{
    /// <summary>
    /// Runs the callback once after the delay. Tests can supply a source whose delay completes
    /// immediately.
    /// </summary>
    void Schedule(TimeSpan delay, Action callback);
}
