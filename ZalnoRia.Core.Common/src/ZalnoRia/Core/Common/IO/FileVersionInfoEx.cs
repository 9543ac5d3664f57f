/*
 * A settable bag for the string fields of a version resource; every property starts null, so null
 * means absent or not read.
 */
namespace ZalnoRia.Core.Common.IO;

/// <summary>
/// Version resource strings read from a file's bytes by FileVersionHelper.
/// </summary>
public class FileVersionInfoEx
{
    /// <summary>
    /// Versions stay as text here, so commas or suffixes in them are kept as written.
    /// </summary>
    public string? FileVersion { get; set; }
    public string? FileDescription { get; set; }
    public string? ProductVersion { get; set; }
    public string? ProductName { get; set; }
    public string? Language { get; set; }
    public string? Comments { get; set; }
    public string? CompanyName { get; set; }
    public string? InternalName { get; set; }
    public string? LegalCopyright { get; set; }
    public string? LegalTrademarks { get; set; }
    public string? OriginalFilename { get; set; }
    public string? SpecialBuild { get; set; }
}
