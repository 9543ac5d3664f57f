using System;

namespace ZalnoRia.InstalledApps;

/// <summary>
/// Action requested against an installed entry. Delete is listed apart from Uninstall.
/// </summary>
public enum UninstallMode
{
    Uninstall,
    Modify,
    Repair,
    Delete
}

/// <summary>
/// Identifies the origin of an MSIX/AppX package.
/// </summary>
public enum MsixOrigin
{
    /// <summary>Origin could not be determined.</summary>
    Unknown,
    /// <summary>Installed from the Microsoft Store (license file present or PackageOrigin indicates Store).</summary>
    MicrosoftStore,
    /// <summary>Bundled with or installed by Windows (SignatureKind == System or PackageOrigin == System).</summary>
    System,
    /// <summary>Sideloaded by an external installer or via Add-AppxPackage (PackageOrigin indicates external/sideloaded).</summary>
    Sideloaded,
}

/// <summary>
/// Bit flags, so values can be combined. AnyCpu sets the low eight bits, which covers every defined
/// architecture plus three unused bits, so tests with HasFlag succeed for any single architecture.
/// </summary>
[Flags]
public enum PlatformType
{
    Undefined = 0,
    x86 = 1 << 0,
    x64 = 1 << 1,
    Itanium = 1 << 2,
    Arm32 = 1 << 3,
    Arm64 = 1 << 4,

    AnyCpu = 0xFF
}
