using System;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Invalidates a held envelope if consent changes between preparation and hand-off.
/// </summary>
public interface IDiagnosticConsentSource
{
    DiagnosticConsentState Current { get; }
    bool HasFreshAffirmativeConsent { get; }
    event EventHandler<DiagnosticConsentChangedEventArgs> Changed;
}
