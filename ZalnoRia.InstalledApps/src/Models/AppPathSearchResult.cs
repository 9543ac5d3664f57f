/*
 * Pairs an AppPathFile with an optional AppPath and a match percent, and picks the highest-scoring
 * result from a sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalnoRia.InstalledApps.Models;

public class AppPathSearchResult : SearchResult<AppPathFile, AppPath>
{
	public AppPathSearchResult(AppPathFile appPathFile, AppPath appPath, decimal matchPercent) 
		: base(appPathFile, appPath, matchPercent)
	{
	}

	/// <summary>
	/// The AppPath starts null and can be set later through the AppPath property.
	/// </summary>
	public AppPathSearchResult(AppPathFile appPathFile, decimal matchPercent)
		: base(appPathFile, null, matchPercent)
	{
	}

	public AppPathFile AppFile => Item;

	public AppPath AppPath
	{
		get => Item2;
		set => Item2 = value;
	}
}


public static class AppPathSearchExtension
{
	public static AppPathSearchResult GetBestMatch(this IEnumerable<AppPathSearchResult> list)
	{
		// An empty sequence yields null, and equal scores keep their input order.
		var x = list.OrderByDescending(x => x.MatchPercent).FirstOrDefault();
		return x;
	}
}
