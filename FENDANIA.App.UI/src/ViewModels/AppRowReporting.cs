using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Presentation;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Reports what happens to one row: the row's own status, the page's log (tagged with the row's
/// identity), and, for errors and warnings, the page's status line through the row's host.
/// </summary>
public static class AppRowReporting
{
    public static void SetInfo(IAppRowViewModel row, string status, string log)
    {
        row.SWStatus.StatusText = status;
        Log(row, LogLevel.Information, null, log);
    }

    public static void SetDebug(IAppRowViewModel row, string status, string log)
    {
        row.SWStatus.StatusText = status;
        Log(row, LogLevel.Debug, null, log);
    }

    public static void SetWarning(IAppRowViewModel row, string status, string log)
    {
        row.SWStatus.SetWarning(status);
        Log(row, LogLevel.Warning, null, log);
        PublishStatus(row, StatusFieldChange.Set(status), StatusFieldChange.Preserve, StatusPresentationTone.Warning, OccurrenceId.New());
    }

    public static void SetError(IAppRowViewModel row, string status, string log)
    {
        row.SWStatus.SetError(status);
        Log(row, LogLevel.Error, null, log);
        PublishStatus(row, StatusFieldChange.Set(status), StatusFieldChange.Preserve, StatusPresentationTone.Error, OccurrenceId.New());
    }

    /// <summary>Without a status the row shows the generic error text SetException gives it.</summary>
    public static void SetError(IAppRowViewModel row, Exception exception, string? status = null, string? log = null)
    {
        row.SWStatus.SetException(exception);
        if (!string.IsNullOrEmpty(status))
        {
            row.SWStatus.StatusText = status;
        }
        Log(row, LogLevel.Error, exception, log ?? exception.Message);
        PublishStatus(row, StatusFieldChange.Set(row.SWStatus.StatusText), StatusFieldChange.Preserve, StatusPresentationTone.Error, FailureOccurrence.For(exception).Id);
    }

    public static void Debug(IAppRowViewModel row, string log) => Log(row, LogLevel.Debug, null, log);

    public static void PublishStatus(
        IAppRowViewModel row,
        StatusFieldChange primary,
        StatusFieldChange detailed,
        StatusPresentationTone tone,
        OccurrenceId occurrenceId) =>
        row.Host.PresentAppRowStatus(new StatusPresentationEvent(occurrenceId, row.AppLogIdentity, primary, detailed, tone));

    /// <summary>A failure the row's own code did not expect: the row shows it and the page's status line names it.</summary>
    public static void PresentUnexpectedError(
        IAppRowViewModel row,
        Exception exception,
        string operation,
        StatusFieldChange primary,
        StatusFieldChange detailed)
    {
        row.SWStatus.SetException(exception);
        Log(row, LogLevel.Error, exception, $"{operation} failed.");
        PublishStatus(row, primary, detailed, StatusPresentationTone.Error, FailureOccurrence.For(exception).Id);
    }

    private static void Log(IAppRowViewModel row, LogLevel level, Exception? exception, string message) =>
        row.SoftwarePageLogger.Log(level, exception, "{App}: {Message}", row.AppLogIdentity, message);
}
