/*
 * Holds the settings for searching a download page: an anchor text, the link search and its index,
 * and a separate version search. These have their own index and a URL format. The Has properties
 * report which of these parts are set.
 */
using System.Diagnostics.CodeAnalysis;

namespace FENDANIA.Models.Shared;

public class SWDownloadSearch
{
	public string? SearchAfter { get; set; }
	public string? SearchString { get; set; }
	public int SearchIndex { get; set; }
	public int HrefIndex { get; set; }
	public string? VersionUrlFormat { get; set; }
	public string? VersionSearchString { get; set; }
	public int VersionSearchIndex { get; set; }
	/// <summary>
	/// MemberNotNullWhen lets callers use the named string without a null check once the property
	/// returns true. The other Has properties below do the same for their strings.
	/// </summary>
	[MemberNotNullWhen( returnValue: true, "SearchAfter" )]
	public bool HasSearchAfter => !string.IsNullOrEmpty( SearchAfter );
	[MemberNotNullWhen( returnValue: true, "SearchString" )]
	public bool HasSearch => !string.IsNullOrEmpty( SearchString );
	[MemberNotNullWhen( returnValue: true, "VersionSearchString" )]
	public bool HasVersionSearch => !string.IsNullOrEmpty( VersionSearchString );
	[MemberNotNullWhen( returnValue: true, "VersionUrlFormat" )]
	public bool HasUrlFormat => !string.IsNullOrEmpty( VersionUrlFormat );
	[MemberNotNullWhen( returnValue: true, "VersionUrlFormat" )]
	public bool UrlFormatHasVersion => VersionUrlFormat.HasVersionVariable();
}
