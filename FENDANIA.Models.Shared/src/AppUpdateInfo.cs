/*
 * Mutable data model describing an available application update: where to download it, optional
 * launch arguments and changelog, its version and release date, whether it is mandatory, how it is
 * applied, and an optional checksum with the name of its algorithm.
 */
namespace FENDANIA.Models.Shared;

public class AppUpdateInfo
{
    public string Url { get; set; }
    public string? Args { get; set; }
    public string? Changelog { get; set; }
    public Version Version { get; set; }
    public bool Mandatory { get; set; }
    public DateTimeOffset ReleaseDate { get; set; }
    public AppUpdateMode Mode { get; set; }
    public string? Checksum { get; set; }
    public string? Algorithm { get; set; }
}

/// <summary>
/// Stored as a short, so Normal, Forced and ForcedDownload are the values 0, 1 and 2.
/// </summary>
public enum AppUpdateMode : short
{
    Normal = 0,
    Forced = 1,
    ForcedDownload = 2
}
