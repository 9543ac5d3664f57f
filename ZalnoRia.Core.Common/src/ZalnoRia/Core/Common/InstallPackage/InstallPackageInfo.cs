using System.Text;

namespace ZalnoRia.Core.Common.InstallPackage;

/// <summary>The kind of installer a package is; Empty when it is none (a plain program).</summary>
public enum InstallPackageType
{
    Empty = 0,
    Msi = 1,
    Msix = 2,
    InnoSetup = 3,
    Nsis = 4,
    InstallShield = 5,
    WixBurn = 6,
    Archive = 7,
}

/// <summary>
/// Tells what kind of installer a file is: from its extension, or for an executable from the
/// marks its installer framework leaves in it (searched in the first and last megabyte, or in the
/// whole file when asked).
/// </summary>
public class InstallPackageInfo
{
    private const int ScanBytes = 1024 * 1024;

    private static readonly (string Mark, InstallPackageType Type)[] ExecutableMarks =
    [
        ("Inno Setup", InstallPackageType.InnoSetup),
        ("Nullsoft", InstallPackageType.Nsis),
        ("InstallShield", InstallPackageType.InstallShield),
        (".wixburn", InstallPackageType.WixBurn),
        ("7z\u00BC\u00AF\u0027\u001C", InstallPackageType.Archive),
    ];

    public InstallPackageInfo(string file, bool scanWholeFile)
    {
        File = file;
        InstallPackageType = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".msi" => InstallPackageType.Msi,
            ".msix" or ".msixbundle" or ".appx" or ".appxbundle" => InstallPackageType.Msix,
            ".zip" or ".7z" => InstallPackageType.Archive,
            ".exe" when System.IO.File.Exists(file) => FindExecutableMark(file, scanWholeFile),
            _ => InstallPackageType.Empty,
        };
    }

    public string File { get; }

    public InstallPackageType InstallPackageType { get; }

    private static InstallPackageType FindExecutableMark(string file, bool scanWholeFile)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var regions = scanWholeFile || stream.Length <= 2 * ScanBytes
            ? [(0L, (int)Math.Min(stream.Length, int.MaxValue))]
            : new[] { (0L, ScanBytes), (stream.Length - ScanBytes, ScanBytes) };
        foreach (var (offset, length) in regions)
        {
            var bytes = new byte[length];
            stream.Position = offset;
            stream.ReadExactly(bytes);
            foreach (var (mark, type) in ExecutableMarks)
            {
                if (bytes.AsSpan().IndexOf(Encoding.Latin1.GetBytes(mark)) >= 0)
                    return type;
            }
        }

        return InstallPackageType.Empty;
    }
}
