namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Redacts identifiers and local secrets from declared diagnostic string fields.
/// </summary>
public interface IDiagnosticSanitizer
{
    /// <summary>
    /// Outputs are capped at maximumLength after redaction.
    /// </summary>
    string? Sanitize(string? value, int maximumLength);
    string? SanitizeExceptionMetadata(string? value, int maximumLength);
    string? SanitizePackageIdentity(string? value, int maximumLength);
}
