using FENDANIA.App.UI.Logging;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Non-identifying facts captured for one envelope; each capture carries a new report id.
/// </summary>
public sealed class DiagnosticEnvelopeMetadata(
    int consentVersion,
    DiagnosticProductContext product,
    DiagnosticEnvironmentContext environment,
    IReadOnlyList<StructuredEventTrailEntry> trail,
    DateTimeOffset occurredUtc,
    DateTimeOffset collectedUtc)
{
    /// <summary>
    /// A fresh id per metadata instance: building twice from the same instance reuses the same
    /// ReportId.
    /// </summary>
    public Guid ReportId { get; } = Guid.NewGuid();
    /// <summary>
    /// Not validated here; the builder refuses any consent version below 1.
    /// </summary>
    public int ConsentVersion { get; } = consentVersion;
    public DiagnosticProductContext Product { get; } = product ?? throw new ArgumentNullException(nameof(product));
    public DiagnosticEnvironmentContext Environment { get; } = environment ?? throw new ArgumentNullException(nameof(environment));
    public IReadOnlyList<StructuredEventTrailEntry> Trail { get; } = trail ?? throw new ArgumentNullException(nameof(trail));
    public DateTimeOffset OccurredUtc { get; } = occurredUtc;
    public DateTimeOffset CollectedUtc { get; } = collectedUtc;
}
