/*
 * Maps a platform value to a fixed English label, such as x64 to "64 bit"; any value not listed
 * gives null.
 */
using ZalnoRia.InstalledApps;

namespace FENDANIA.App.Models;

/// <summary>Display labels for platforms.</summary>
public static class TextExtensions
{
    public static string GetPlatformText(this PlatformType platform) => platform switch
    {
        PlatformType.x86 => "32 bit",
        PlatformType.x64 => "64 bit",
        PlatformType.Itanium => "Itanium",
        PlatformType.Arm64 => "Arm 64",
        PlatformType.Arm32 => "Arm 32",
        PlatformType.AnyCpu => "Any",
        _ => null,
    };
}
