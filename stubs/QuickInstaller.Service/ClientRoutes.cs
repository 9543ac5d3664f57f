// Part of the stand-in for the QuickInstaller web service: the routes QuickInstallerClient calls, with what it sends kept in memory.
using System.Collections.Concurrent;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.Analytics;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace QuickInstaller.Service;

public sealed record ReceivedDiagnosticReport(DiagnosticReportRequest Report, string DeletionToken, DateTimeOffset RawExpiresUtc);

public sealed record ReceivedActivity(ActiveInstallationActivityRequest Activity, DateOnly ActivityDateUtc);

/// <summary>What the clients sent, kept for the life of the service (a singleton of its services).</summary>
public sealed class ReceivedItems
{
    /// <summary>How long a raw diagnostic report is kept before it expires.</summary>
    public static readonly TimeSpan DiagnosticRetention = TimeSpan.FromDays(30);

    public ConcurrentQueue<QIUserFeedback> Feedback { get; } = new();
    public ConcurrentDictionary<Guid, ReceivedDiagnosticReport> DiagnosticReports { get; } = new();
    public ConcurrentDictionary<string, ReceivedActivity> ActiveInstallations { get; } = new(StringComparer.Ordinal);
}

public static class ClientRoutes
{
    public static void Map(WebApplication app, Catalog catalog, ReceivedItems received)
    {
        var api = app.MapGroup("").WithMetadata(new CallerRequirement(ApiKeyAllowed: true));

        app.MapGet("/" + QuickInstallerClient.HeartBeatRoute, () => ServiceStandIn.Json(true));

        api.MapGet("/" + QuickInstallerClient.ClientSettingsRoute, (HttpRequest http) => ServiceStandIn.Json(catalog.Settings(ServiceStandIn.BaseUri(http))));

        api.MapPost("/" + QuickInstallerClient.FeedbackRoute, async (HttpRequest http) =>
        {
            if (await ServiceStandIn.ReadAsync<QIUserFeedback>(http) is not { } feedback)
                return Results.BadRequest();
            if (!FeedbackLogFileRules.IsValid(feedback.LogFiles, out var error))
                return Results.BadRequest(error);

            received.Feedback.Enqueue(feedback);
            return Results.NoContent();
        });

        // A report needs an id and a deletion token; sending the same id again replaces the report.
        api.MapPost("/" + QuickInstallerClient.DiagnosticReportsRoute, async (HttpRequest http) =>
        {
            if (await ServiceStandIn.ReadAsync<DiagnosticReportSubmissionRequest>(http) is not { Report: not null } submission)
                return Results.BadRequest();
            if (submission.Report.ReportId == Guid.Empty || string.IsNullOrWhiteSpace(submission.DeletionToken))
                return ServiceStandIn.Json(new DiagnosticReportResponse(false, default));

            var report = received.DiagnosticReports[submission.Report.ReportId] =
                new ReceivedDiagnosticReport(submission.Report, submission.DeletionToken, DateTimeOffset.UtcNow + ReceivedItems.DiagnosticRetention);
            return ServiceStandIn.Json(new DiagnosticReportResponse(true, report.RawExpiresUtc));
        });

        api.MapPost("/" + QuickInstallerClient.DiagnosticReportDeleteRoute, async (HttpRequest http) =>
        {
            if (await ServiceStandIn.ReadAsync<DiagnosticReportDeleteRequest>(http) is not { DeletionToken.Length: > 0 } request)
                return Results.BadRequest();

            var deleted = false;
            foreach (var (reportId, report) in received.DiagnosticReports)
            {
                if (string.Equals(report.DeletionToken, request.DeletionToken, StringComparison.Ordinal))
                    deleted |= received.DiagnosticReports.TryRemove(reportId, out _);
            }

            return ServiceStandIn.Json(new DiagnosticReportDeleteResponse(deleted));
        });

        // Accepted only with an identifier and product version of the contract's lengths; one entry per identifier.
        api.MapPost("/" + QuickInstallerClient.ActiveInstallationsRoute, async (HttpRequest http) =>
        {
            if (http.ContentLength > ActiveInstallationAnalyticsContract.MaxRequestBytes)
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            if (await ServiceStandIn.ReadAsync<ActiveInstallationActivityRequest>(http) is not { } activity)
                return Results.BadRequest();

            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (activity.AnalyticsIdentifier?.Length != ActiveInstallationAnalyticsContract.IdentifierLength
                || string.IsNullOrWhiteSpace(activity.ProductVersion) || activity.ProductVersion.Length > ActiveInstallationAnalyticsContract.MaxProductVersionLength)
                return ServiceStandIn.Json(new ActiveInstallationActivityResponse(false, today));

            var stored = received.ActiveInstallations[activity.AnalyticsIdentifier] = new ReceivedActivity(activity, today);
            return ServiceStandIn.Json(new ActiveInstallationActivityResponse(true, stored.ActivityDateUtc));
        });

        api.MapPost("/" + QuickInstallerClient.ActiveInstallationsDeleteRoute, async (HttpRequest http) =>
            await ServiceStandIn.ReadAsync<ActiveInstallationDeleteRequest>(http) is { AnalyticsIdentifier.Length: > 0 } request
                ? ServiceStandIn.Json(new ActiveInstallationDeleteResponse(received.ActiveInstallations.TryRemove(request.AnalyticsIdentifier, out _)))
                : Results.BadRequest());
    }
}
