using System;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Supplies non-identifying environment metadata and generates per-envelope IDs.
/// </summary>
public interface IDiagnosticEnvelopeMetadataProvider
{
    /// <summary>
    /// The consent version is stamped into the envelope so a later consent change can invalidate
    /// it.
    /// </summary>
    DiagnosticEnvelopeMetadata Capture(int consentVersion, DateTimeOffset occurredUtc);
}
