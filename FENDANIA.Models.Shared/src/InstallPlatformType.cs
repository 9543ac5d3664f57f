/*
 * CPU platform bit flags: x86_x64 = 1 | 2, Arm = 8 | 16, and AnyCpu = 31 sets all five single
 * bits.
 */
namespace FENDANIA.Models.Shared;

[Flags]
public enum InstallPlatformType : short
{
    Unknown = 0,

    x86 = 1,

    x64 = 2,

    x86_x64 = 3,

    Itanium = 4,

    Arm32 = 8,

    Arm64 = 16,

    Arm = 24,

    AnyCpu = 31

}
