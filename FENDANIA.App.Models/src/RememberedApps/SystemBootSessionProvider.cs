using ZalnoRia.Core;

namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// Reads the system boot time from Windows (ADR-7).
/// </summary>
/// <remarks>
/// <c>DateTimeHelper.GetWindowsStartupTime</c> interprets the current uptime (GetTickCount64) relative to now and has
/// to be treated as an approximation that drifts a few hundred milliseconds, so
/// <see cref="RememberedAppStore"/> compares boot sessions with a clearly larger
/// tolerance.
/// </remarks>
public sealed class SystemBootSessionProvider : IBootSessionProvider
{
	public DateTime GetBootTimeUtc()
	{
		// The value is computed from uptime, so successive calls can differ slightly; boot
		// comparisons must allow a tolerance.
		return DateTimeHelper.GetWindowsStartupTime();
	}
}
