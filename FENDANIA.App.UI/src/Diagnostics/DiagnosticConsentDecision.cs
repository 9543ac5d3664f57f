namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// The single first-use choice determines whether diagnostics can be created on new failures.
/// Declining or withdrawing stops eligibility without deleting already-issued tokens.
/// A request to delete all reports is durable when remote deletion cannot immediately run.
/// </summary>
public enum DiagnosticConsentDecision
{
    Unanswered = 0,
    Declined = 1,
    Granted = 2,
}
