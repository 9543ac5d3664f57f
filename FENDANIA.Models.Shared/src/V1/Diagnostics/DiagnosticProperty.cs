namespace FENDANIA.Models.Shared.V1.Diagnostics;

/// <summary>One named value of a diagnostic log record.</summary>
public sealed record DiagnosticProperty(string Name, string Value);
