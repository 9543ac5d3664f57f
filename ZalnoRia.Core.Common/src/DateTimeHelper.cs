using System;
using System.Collections.Generic;

public static class DateTimeHelper
{
    /// <summary>
    ///     Gets the hours text in day.
    /// </summary>
    /// <param name="firstItem">Inserts default first item in the created list that woll be returned</param>
    public static List<string> GetHoursTextInDay(string firstItem = null)
    {
        // Room for 24 hour entries plus the optional first item.
        var hoursList = new List<string>(25);
        if (!string.IsNullOrWhiteSpace(firstItem))
        {
            hoursList.Add(firstItem);
        }

        // Runs from "01:00" to "24:00"; there is no "00:00" entry.
        for (var i = 1; i <= 24; i++)
        {
            hoursList.Add($"{i.ToString().PadLeft(2, '0')}:00");
        }

        return hoursList;
    }

    public static DateTime GetWindowsStartupTime()
    {
        // TickCount64 does not wrap in practice, so the uptime stays correct for long-running machines.
        return DateTime.Now.Subtract(TimeSpan.FromMilliseconds(Environment.TickCount64));
    }

    public static bool IsRebootedSince(this DateTime time)
    {
        var t = GetWindowsStartupTime();
        return t > time;
    }
}
