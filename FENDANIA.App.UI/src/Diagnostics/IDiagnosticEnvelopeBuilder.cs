using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Conservatively converts product-observed facts into fixed-schema diagnostics.
/// It omits the envelope when the local canonical authority disagrees.
/// </summary>
public interface IDiagnosticEnvelopeBuilder
{
    DiagnosticReportRequest? TryBuild(FailureContext failure, DiagnosticEnvelopeMetadata metadata);
}
