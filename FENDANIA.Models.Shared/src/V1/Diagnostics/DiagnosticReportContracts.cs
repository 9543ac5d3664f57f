/*
 * Declares the shapes for sending a diagnostic report and later deleting it: a submission wraps a
 * report with a deletion token, the reply gives acceptance and a raw-expiry time, and a delete
 * request carries only that token.
 */
namespace FENDANIA.Models.Shared.V1.Diagnostics;

public sealed record DiagnosticReportRequest
{
    /// <summary>
    /// Defaults to 1 when a sender leaves it out of an object initializer.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public int ConsentVersion { get; init; }
    public Guid ReportId { get; init; }
    public DiagnosticFailureClassification FailureClassification { get; init; }
    public string Fingerprint { get; init; } = string.Empty;
    public int OccurrenceCount { get; init; }
    public DateTimeOffset FirstOccurredUtc { get; init; }
    public DateTimeOffset LastOccurredUtc { get; init; }
    public DiagnosticProductContext? Product { get; init; }
    public DiagnosticEnvironmentContext? Environment { get; init; }
    public DiagnosticOperationContext? Operation { get; init; }
    public DiagnosticPackageContext? Package { get; init; }
    public DiagnosticExceptionNode? Exception { get; init; }
    /// <summary>
    /// Starts as an empty array, so an unset trail reads as no entries rather than null.
    /// </summary>
    public IReadOnlyList<DiagnosticTrailEntry> Trail { get; init; } = Array.Empty<DiagnosticTrailEntry>();
}

public sealed record DiagnosticReportSubmissionRequest(DiagnosticReportRequest Report, string DeletionToken);
public sealed record DiagnosticReportResponse(bool Accepted, DateTimeOffset RawExpiresUtc);
public sealed record DiagnosticReportDeleteRequest(string DeletionToken);
public sealed record DiagnosticReportDeleteResponse(bool Deleted);
