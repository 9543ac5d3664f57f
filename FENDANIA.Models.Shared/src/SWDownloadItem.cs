/*
 * Describes where to find an installer download. HasSearch and IsVersionSearch never both hold: a
 * search string with a version variable is a version search, while any other non-empty one is a
 * plain search. Only version searches go through ReplaceVersionVariable in GetSearchValue.
 */
namespace FENDANIA.Models.Shared;

public class SWDownloadItem
{
	public string? Url { get; set; }
	public string? SearchString { get; set; }
	public int SearchIndex { get; set; }
	public int HrefIndex { get; set; }
	public string? VersionUrlFormat { get; set; }

	public string? GetSearchValue() => IsVersionSearch ? SearchString.ReplaceVersionVariable() : SearchString;
	public bool HasSearch => !IsVersionSearch && !string.IsNullOrEmpty( SearchString );
	public bool IsVersionSearch => SearchString.HasVersionVariable();
	public bool HasUrlFormat => !string.IsNullOrEmpty( VersionUrlFormat );
	public bool IsUrlFormatVersion => VersionUrlFormat.HasVersionVariable();
}
