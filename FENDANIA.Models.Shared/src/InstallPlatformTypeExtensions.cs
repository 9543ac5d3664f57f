namespace FENDANIA.Models.Shared;

/// <summary>Display text for package platforms.</summary>
public static class InstallPlatformTypeExtensions
{
	/// <summary>
	/// The platform by its bitness ("32", "64", "32/64", "Arm 64"…), with " bit" after the bitness when
	/// <paramref name="addBit"/> is set; Unknown gives an empty string and an unnamed mix its member names.
	/// </summary>
	public static string ToPlatformString( this InstallPlatformType platform, bool addBit = false )
	{
		var bit = addBit ? " bit" : string.Empty;
		return platform switch
		{
			InstallPlatformType.Unknown => string.Empty,
			InstallPlatformType.x86 => "32" + bit,
			InstallPlatformType.x64 => "64" + bit,
			InstallPlatformType.x86_x64 => "32/64" + bit,
			InstallPlatformType.Itanium => "Itanium",
			InstallPlatformType.Arm32 => "Arm 32" + bit,
			InstallPlatformType.Arm64 => "Arm 64" + bit,
			InstallPlatformType.Arm => "Arm",
			InstallPlatformType.AnyCpu => "Any",
			_ => platform.ToString()
		};
	}
}
