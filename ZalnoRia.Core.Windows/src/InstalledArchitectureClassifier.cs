/*
 * Works out which processor architecture an installed Windows program targets, from evidence about
 * its installation. FindUniqueExecutable and ResolveExecutablePath turn a folder or a
 * registry-style command or icon string into one existing .exe path. Classify then takes the first
 * answer available: a package architecture, then the executable's binary header via FromBinary,
 * then architecture words in the name, uninstall arguments and install source. Failures during
 * file access or parsing become null or Unknown rather than exceptions.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using ZalnoRia.Core.Common.IO;

namespace ZalnoRia.Core.Windows;

/// <summary>
/// Windows-specific extraction of observable installation evidence. The pure
/// classifier below depends only on that immutable evidence.
/// </summary>
public static class InstalledArchitectureClassifier
{
    /// <summary>
    /// IgnoreCase makes A-Z count as letters too, so only punctuation and spaces split tokens;
    /// without it "X64" would break apart.
    /// </summary>
    private static readonly Regex TokenSeparator = new(
        @"[^a-z0-9]+",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    /// <summary>
    /// Looks only at the folder's top level and skips files whose names begin with "unins". It
    /// returns a path only when exactly one such executable remains.
    /// </summary>
    public static string? FindUniqueExecutable(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // Take(2) stops enumerating once a second match proves the result ambiguous.
            string[] noninstallerExecutables = Directory
                .EnumerateFiles(folder, "*.exe")
                .Where(static path =>
                    !Path.GetFileName(path)
                        .StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();

            // Vendors use varied uninstaller names. Multiple noninstaller
            // executables are too ambiguous to classify safely.
            return noninstallerExecutables.Length == 1
                ? noninstallerExecutables[0]
                : null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts forms such as "\"C:\\App\\app.exe\" /x" or "C:\\App\\app.exe,0", yielding
    /// C:\App\app.exe when that file exists.
    /// </summary>
    public static string? ResolveExecutablePath(
        string? value,
        string? installLocation)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string candidate = Environment.ExpandEnvironmentVariables(value.Trim());
        string candidatePath;

        if (candidate[0] == '"')
        {
            int closingQuote = candidate.IndexOf('"', startIndex: 1);
            // closingQuote > 1 requires text between the quotes; an empty pair or a missing
            // closing quote falls back to stripping every quote.
            candidatePath = closingQuote > 1
                ? candidate.Substring(1, closingQuote - 1)
                : candidate.Trim('"');
        }
        else
        {
            // Registry display icons may include an icon index suffix.
            int exeEnd = candidate.IndexOf(
                ".exe",
                StringComparison.OrdinalIgnoreCase);
            candidatePath = exeEnd >= 0
                ? candidate.Substring(0, exeEnd + 4)
                : candidate.Split(',', 2)[0];
        }

        candidatePath = candidatePath.Trim().Trim('"');
        // With no install location, a relative path resolves against the process's current
        // directory in GetFullPath.
        if (!Path.IsPathRooted(candidatePath) && installLocation is not null)
        {
            candidatePath = Path.Combine(installLocation, candidatePath);
        }

        try
        {
            string fullPath = Path.GetFullPath(candidatePath);
            return Path.GetExtension(fullPath).Equals(
                    ".exe",
                    StringComparison.OrdinalIgnoreCase)
                && File.Exists(fullPath)
                ? fullPath
                : null;
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Once an executable path is given, its outcome is final, even Unknown; the name-token
    /// fallback runs only when no path exists.
    /// </summary>
    public static ObservedArchitecture Classify(
        InstalledArchitectureEvidence evidence)
    {
        if (evidence.PackageArchitecture is { } architecture)
        {
            return architecture;
        }

        if (!string.IsNullOrWhiteSpace(evidence.ExecutablePath))
        {
            try
            {
                return FromBinary(
                    BinaryPlatformDetector.GetPlatformInfo(
                        evidence.ExecutablePath));
            }
            catch (Exception ex) when (
                ex is IOException
                    or UnauthorizedAccessException
                    or SecurityException
                    or BadImageFormatException)
            {
                return ObservedArchitecture.Unknown;
            }
        }

        // For "Tool (x64) Setup" the tokens are Tool, x64 and Setup, so recognized is [X64]. Empty
        // tokens from leading separators map to Unknown and are dropped.
        ObservedArchitecture[] recognized = TokenSeparator
            .Split(
                $"{evidence.DisplayName} {evidence.UninstallArguments} {evidence.InstallSource}")
            .Select(static token => token.ToLowerInvariant() switch
            {
                "x64" => ObservedArchitecture.X64,
                "x86" => ObservedArchitecture.X86,
                "arm64" or "aarch64" => ObservedArchitecture.Arm64,
                _ => ObservedArchitecture.Unknown,
            })
            .Where(static architecture =>
                architecture != ObservedArchitecture.Unknown)
            .Distinct()
            .ToArray();

        // Conflicting words such as both x64 and x86 give Unknown; the Program Files (x86)
        // preference applies only when no word matched.
        return recognized switch
        {
            [ObservedArchitecture onlyArchitecture] => onlyArchitecture,
            [] when evidence.PreferProgramFilesX86 => ObservedArchitecture.X86,
            _ => ObservedArchitecture.Unknown,
        };
    }

    /// <summary>
    /// Non-Windows binaries are Unknown. Managed images use their .NET target, so both AnyCpu
    /// variants collapse to AnyCpu; native images use the machine type.
    /// </summary>
    public static ObservedArchitecture FromBinary(BinaryPlatformInfo binary)
    {
        if (binary.Os != BinaryOs.Windows)
        {
            return ObservedArchitecture.Unknown;
        }

        if (binary.IsManagedDotNet)
        {
            return binary.DotNetTarget switch
            {
                DotNetTarget.AnyCpu or DotNetTarget.AnyCpuPreferred =>
                    ObservedArchitecture.AnyCpu,
                DotNetTarget.X86 => ObservedArchitecture.X86,
                DotNetTarget.X64 => ObservedArchitecture.X64,
                DotNetTarget.Arm32 => ObservedArchitecture.Arm32,
                DotNetTarget.Arm64 => ObservedArchitecture.Arm64,
                _ => ObservedArchitecture.Unknown,
            };
        }

        return binary.Arch switch
        {
            CpuArch.X86 => ObservedArchitecture.X86,
            CpuArch.X64 => ObservedArchitecture.X64,
            CpuArch.Arm32 => ObservedArchitecture.Arm32,
            CpuArch.Arm64 => ObservedArchitecture.Arm64,
            CpuArch.Itanium => ObservedArchitecture.Itanium,
            _ => ObservedArchitecture.Unknown,
        };
    }
}
