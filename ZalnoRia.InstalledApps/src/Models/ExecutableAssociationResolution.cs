namespace ZalnoRia.InstalledApps.Models;

/// <summary>
/// Outcome of associating an executable location with concrete app-path evidence.
/// </summary>
public sealed record ExecutableAssociationResolution(
    string Location,
    string Executable,
    string WorkingDirectory,
    ExecutableAssociationConfidence Confidence,
    AppPathFile Candidate,
    AppPathProductAgreement ProductAgreement,
    AppPathVersionAgreement VersionAgreement);
