/*
 * Package format flags, a single-format display variant, and an enabled or disabled status for an
 * installer.
 */
namespace FENDANIA.Models.Shared;

[Flags]
public enum PackageType : short
{
    Unknown = 0,
    Exe = 1,
    Msi = 2,
    /// <summary>
    /// 3 is Exe (1) | Msi (2). In the same way, MsiMsix 10 = 2 | 8 and ExeMsiMsix 11 = 1 | 2 | 8.
    /// DisplayPackageType keeps only the single-bit values.
    /// </summary>
    ExeMsi = 3,
    Portable = 4,
    Msix = 8,
    MsiMsix = 10,
    ExeMsiMsix = 11
}

public enum DisplayPackageType : short
{
    Unknown = 0,
    Exe = 1,
    Msi = 2,
    Portable = 4,
    Msix = 8
}

public enum SWInstallerStatusEnum : short
{
    Enabled = 0,
    Disabled = 1
}
