using ZalnoRia.InstalledApps.Models;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZalnoRia.InstalledApps.Models;

/// <summary>
/// Interface for getting information about a locally installed application.
/// </summary>
public interface IInstalledApp :
    ILocalApp,
    IUninstallRegKey
{
    /// <summary>
    /// Gets or sets an executable version read from an <see cref="IInstalledApp.InstallExecutable"/>.
    /// </summary>
    /// <value>
    /// The app executable version.
    /// </value>
    System.Version? AppExecVersion { get; set; }

    /// <summary>
    /// Gets or sets an executable product version read from an <see cref="IInstalledApp.InstallExecutable"/>.
    /// </summary>
    /// <value>
    /// The app product version.
    /// </value>
    System.Version? AppExecProductVersion { get; set; }

    /// <summary>
    /// Gets or sets the combined display name and version string.
    /// </summary>
    string? DisplayNameVersion { get; set; }

    /// <summary>
    /// Gets or sets an icon file path; if not set, resolves to install executable path.
    /// </summary>
    /// <value>
    /// An icon file.
    /// </value>
    string? AppIconFile { get; set; }

    /// <summary>
    /// Gets or sets a zero-based icon resource index; if less than zero, the default index of zero is used.
    /// </summary>
    /// <value>
    /// The zero based application icon index.
    /// </value>
    int AppIconFileIndex { get; set; }

    /// <summary>
    /// Gets or sets the working directory of the install executable.
    /// </summary>
    /// <value>
    /// The working directory.
    /// </value>
    string? InstallExecutableWorkingDirectory { get; set; }

    /// <summary>
    /// Gets or sets the confidence level of <see cref="InstallExecutable"/> association.
    /// </summary>
    ExecutableAssociationConfidence ExecutableAssociationConfidence { get; set; }

    /// <summary>
    /// The process control executable file path.
    /// </summary>
    /// <value>
    /// The process control executable.
    /// </value>
    string? ProcessControlExecutable { get; }

    /// <summary>
    /// Gets or sets the installer registry key name when it is a GUID.
    /// </summary>
    string? InstallerKeyName { get; set; }

    /// <summary>
    /// Gets or sets the normalized installer GUID.
    /// </summary>
    string? InstallerGuid { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether <see cref="InstallerGuid"/> came from the registry key name.
    /// </summary>
    bool InstallerGuidFromKeyName { get; set; }

    /// <summary>
    /// Gets a complete <see cref="string"/> of this application instance in the form of all its property names and values.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> of all properties of this application instance.
    /// </returns>
    string ToString();
}

/// <summary>
/// Represents the source evidence that produced an <see cref="AppPathEntry"/> path.
/// </summary>
public enum AppPathSource
{
    /// <summary>
    /// Source unavailable.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Shell open-with command binding.
    /// </summary>
    OpenWithHandler = 1,

    /// <summary>
    /// HKCU Run autostart binding.
    /// </summary>
    RunRegistry = 2,

    /// <summary>
    /// App Paths explicit executable registration.
    /// </summary>
    AppPathsRegistry = 3,

    /// <summary>
    /// Desktop shortcut target or artifact filename evidence.
    /// </summary>
    DesktopLink = 4,

    /// <summary>
    /// Start Menu shortcut target or artifact filename evidence.
    /// </summary>
    StartMenuLink = 5,

    /// <summary>
    /// Taskbar pinned shortcut target or artifact filename evidence.
    /// </summary>
    PinnedTaskbar = 6
}

/// <summary>
/// Represents how closely a resolved path agrees with the owning product root.
/// </summary>
public enum AppPathProductAgreement
{
    /// <summary>
    /// No shared product root segments were confirmed.
    /// </summary>
    None = 0,

    /// <summary>
    /// Only part of the owning product root matched.
    /// </summary>
    MultipleOptionalTokenDifferences = 1,

    /// <summary>
    /// The full owning product root was contained.
    /// </summary>
    Containment = 2,

    /// <summary>
    /// The resolved path matched the owning product folder exactly.
    /// </summary>
    Exact = 3
}

/// <summary>
/// Represents the strength of evidence linking an executable path to an uninstall <see cref="System.Version"/> string.
/// </summary>
public enum AppPathVersionAgreement
{
    /// <summary>
    /// Version information does not align with an uninstall-derived version string.
    /// </summary>
    Differs = 0,

    /// <summary>
    /// No executable version evidence is available.
    /// </summary>
    Unavailable = 1,

    /// <summary>
    /// Major and minor segments aligned.
    /// </summary>
    SameMajorAndMinor = 2,

    /// <summary>
    /// File version aligned with an uninstall-derived version string.
    /// </summary>
    Exact = 3
}

/// <summary>
/// Represents the confidence level attached to an <see cref="InstallExecutable"/> association.
/// </summary>
public enum ExecutableAssociationConfidence
{
    /// <summary>
    /// No usable executable association is available.
    /// </summary>
    NotEstimated = 0,

    /// <summary>
    /// The executable association is useful but not decisive.
    /// </summary>
    Heuristic = 1,

    /// <summary>
    /// The executable association should be treated as authoritative.
    /// </summary>
    Trusted = 2,

    /// <summary>
    /// The uninstall entry names the executable.
    /// </summary>
    Provider = 3,

    /// <summary>
    /// A known executable of the product matched, without proof that it is the product's own.
    /// </summary>
    VerifiedExecutable = 4
}
