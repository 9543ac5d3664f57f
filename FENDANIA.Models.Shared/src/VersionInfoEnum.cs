namespace FENDANIA.Models.Shared;

/// <summary>
/// No explicit values are given, so the numbers follow declaration order. Reordering members
/// changes any stored number.
/// </summary>
public enum VersionInfoEnum
{
    // Summary:
    //     None
    None,

    // Summary:
    //     From file "version"-Info
    FileVersion,

    // Summary:
    //     From product/app "version"-Info
    ProductVersion,

    // Summary:
    //     Get Version From Description Field.
    InDescription,

    /// <summary>
    /// Get Version From DisplayName Field.
    /// </summary>
    InDisplayName
}
