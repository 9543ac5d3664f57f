namespace FENDANIA.App.UI.Diagnostics;

/// <summary>The two independent sharing audiences chosen in the offer.</summary>
public sealed record SharingConsentChoices(bool ShareDiagnostics, bool ShareAnalytics);

/// <summary>
/// Choices are carried only with <see cref="DiagnosticConsentOfferDecision.ApplyChoices"/>.
/// </summary>
public sealed record DiagnosticConsentOfferResult(
    DiagnosticConsentOfferDecision Decision,
    SharingConsentChoices? Choices = null);
