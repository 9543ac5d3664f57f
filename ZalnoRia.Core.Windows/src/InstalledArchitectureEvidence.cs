namespace ZalnoRia.Core.Windows;

/// <summary>The architecture an installed app was observed to run as.</summary>
public enum ObservedArchitecture
{
    Unknown,
    X86,
    X64,
    Arm32,
    Arm64,
    AnyCpu,
    Itanium,
}

/// <summary>
/// What is known of an installed app for <see cref="InstalledArchitectureClassifier.Classify"/>:
/// a package's declared architecture, its executable, the words of its name, uninstall arguments
/// and install source, and whether it sits in the 32-bit Program Files or registry view.
/// </summary>
public sealed record InstalledArchitectureEvidence(
    ObservedArchitecture? PackageArchitecture,
    string? ExecutablePath,
    string? DisplayName,
    string? UninstallArguments = null,
    string? InstallSource = null,
    bool PreferProgramFilesX86 = false);
