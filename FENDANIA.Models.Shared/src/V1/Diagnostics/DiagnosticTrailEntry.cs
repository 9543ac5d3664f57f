namespace FENDANIA.Models.Shared.V1.Diagnostics;

/// <summary>
/// Bounded representation of a diagnostic log record.
/// </summary>
public sealed record DiagnosticTrailEntry(
    DateTimeOffset TimestampUtc,
    string Category,
    DiagnosticLogLevel Level,
    int EventId,
    string EventName,
    string MessageTemplate,
    IReadOnlyList<DiagnosticProperty> Properties,
    string? ExceptionType);
