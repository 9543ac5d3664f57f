/*
 * Compares versions. IsNewer is false when either side is unknown. IsVersionTypeMatch checks
 * whether two versions agree up to the level set by the separation type.
 */
namespace FENDANIA.Models.Shared;

public static class VersionExtensions
{
	/// <summary>True when both versions are known and <paramref name="version"/> is the higher one.</summary>
	public static bool IsNewer( this Version? version, Version? compareTo ) => version != null && compareTo != null && version > compareTo;
	/// <summary>
	/// None matches without parsing. Otherwise both strings are parsed with ToVersion(true) and
	/// passed to the overload below.
	/// </summary>
	public static bool IsVersionTypeMatch( this VersionSeparationType versionSeparation, string? version, string? compareToVersion ) => versionSeparation == VersionSeparationType.None || IsVersionTypeMatch( versionSeparation, version.ToVersion( true ), compareToVersion.ToVersion( true ) );
	/// <summary>
	/// The checks rely on the numeric order None &lt; Major &lt; Minor. With Minor, 5.2.1 and 5.2.9
	/// match, but 5.3 and 5.2 do not. Any null version fails unless the type is None.
	/// </summary>
	public static bool IsVersionTypeMatch( this VersionSeparationType versionSeparation, Version? appVersion, Version? versionCompareTo )
	{
		if( versionSeparation == VersionSeparationType.None ) { return true; }
		if( appVersion == null || versionCompareTo == null ) { return false; }
		if( appVersion.Major != versionCompareTo.Major ) return false;
		if( versionSeparation <= VersionSeparationType.Major ) { return true; }
		if( appVersion.Minor != versionCompareTo.Minor ) return false;
		if( versionSeparation <= VersionSeparationType.Minor ) { return true; }
		if( appVersion.Build != versionCompareTo.Build ) return false;
		// Every level other than Revision stops after the Build check; only Revision also compares
		// the fourth field.
		if( versionSeparation != VersionSeparationType.Revision ) { return true; }
		return appVersion.Revision == versionCompareTo.Revision;
	}

}
