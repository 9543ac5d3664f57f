/*
 * Replaces placeholder tokens in text with values taken from a culture and a CPU architecture, and
 * swaps %VERSION% for a version or a version-matching pattern. Language tokens are replaced before
 * CPU tokens. The culture and CpuArch paths also replace URL-encoded forms of each token through
 * ReplaceUrl, while the InstallPlatformType path replaces only the literal tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.IO;
namespace FENDANIA.Models.Shared
{
	public static class SWVariables
	{
		public const string VERSION = "%VERSION%";
		public const string URL = "%URL%";
		public const string APPNAME = "%APPNAME%";
		public const string INSTFILE = "%INSTFILE%";
		public const string INSTALLERFILE = "%INSTALLERFILE%";
		public const string INSTALLDIR = "%INSTALLDIR%";
		public const string PARENTINSTDIR = "%PARENTINSTDIR%";
		public const string APPTEMP = "%APPTEMP%";
		public const string TEMP = "%TEMP%";
		public const string PROGFILES = "%PROGFILES%";
		public const string PROGFILESX86 = "%PROGFILESX86%";
		public const string LANG = "%LANG%"; //en-US
		public const string LANG2 = "%LANG2%"; //en
		public const string LANG3 = "%LANG3%"; //ENG
		public const string LANGW3 = "%LANGW3%";//ENU
		public const string LCID = "%LCID%"; //1033
		public const string LCIDX = "%LCIDX%"; //0x409	
		public const string CPU = "%CPU%";
		public const string BITS = "%BITS%";
		/// <summary>
		/// A single static list, so a change made by any caller is seen by all.
		/// </summary>
		public static List<string> SupportedExtensions { get; } = new List<string> { ".exe", ".msi", ".zip", ".7z", ".msix", ".msixbundle" };
		/// <summary>Matches a version number, such as 1.2 or 10.0.19041.1, where %VERSION% stands in a search.</summary>
		public const string VersionPattern = @"\d+(?:\.\d+)+";
		/// <summary>
		/// Case-insensitive; null text gives false.
		/// </summary>
		public static bool HasVersionVariable(this string? text) => text?.Contains(VERSION, StringComparison.OrdinalIgnoreCase) == true;
		/// <summary>%VERSION% replaced by the version, or by <see cref="VersionPattern"/> when none is given.</summary>
		public static string? ReplaceVersionVariable(this string? text, string? version = null) => text?.Replace(VERSION, version ?? VersionPattern, StringComparison.OrdinalIgnoreCase);
		public static string ExpandVariables(this string text, int lcid, CpuArch architecture) => ExpandCPUValue(ExpandLCIDValues(text,CultureHelper.GetCultureInfo(lcid, true)), architecture);
		public static string ExpandCPUValue(this string text, CpuArch architecture)
		{
			var cpu = PackageArchitecturePolicy.GetArchitectureName(architecture);
			// X86 and Arm32 map to "32", the other two architectures to "64"; GetArchitectureName
			// has already thrown for any value outside the four.
			var bits = architecture is CpuArch.X86 or CpuArch.Arm32 ? "32" : "64";
			return text.ReplaceUrl(CPU, cpu).ReplaceUrl(BITS, bits);
		}
		[DebuggerStepThrough]
		public static string ExpandVariables(this string text, int lcid, InstallPlatformType platform)
		{
			return text.ExpandVariables(CultureHelper.GetCultureInfo(lcid, true),platform);
		}
		[DebuggerStepThrough]
		public static string ExpandVariables(this string text, System.Globalization.CultureInfo culture, InstallPlatformType platform)
		{
			return text.ExpandLCIDValues(culture).ExpandCPUValue(platform);
		}
		[DebuggerStepThrough]
		public static string ExpandLCIDValues(this string text, System.Globalization.CultureInfo culture)
		{
			if (culture == null||string.IsNullOrWhiteSpace(text))
				return text;
			// Each token ends with %, so %LANG% is never a substring of %LANG2% and %LCID% never
			// of %LCIDX%, and the replacement order does not change the result.
			return text.ReplaceUrl(LANG, culture.Name).ReplaceUrl(LANG2, culture.TwoLetterISOLanguageName).ReplaceUrl(LANG3, culture.ThreeLetterISOLanguageName).ReplaceUrl(LANGW3, culture.ThreeLetterWindowsLanguageName).ReplaceUrl(LCID, culture.LCID.ToString(System.Globalization.CultureInfo.InvariantCulture)).ReplaceUrl(LCIDX, culture.LCID.ToHex());
		}
		private static string ReplaceUrl(this string text, string toReplace, string replaceWith)
		{
			try
			{
				// Also catches the URL-encoded form, so %CPU% is found as %25CPU%25 inside an
				// encoded query; matching is case-sensitive, and any exception returns the text
				// unchanged.
				return text.Replace(toReplace, replaceWith).Replace(HttpUtility.UrlEncode(toReplace), replaceWith);
			}
			catch { return text; }
		}
		[DebuggerStepThrough]
		public static string ExpandCPUValue(this string text, InstallPlatformType platform)
		{
			if (string.IsNullOrWhiteSpace(text))
				return text;
			// Only exactly x64 or x86 produce values; any other platform, including combined
			// masks, empties both tokens, and URL-encoded tokens are left as they are.
			var cpu= platform==InstallPlatformType.x64?"x64": platform==InstallPlatformType.x86?"x86":string.Empty;
			var bits= platform == InstallPlatformType.x64 ? "64" : platform == InstallPlatformType.x86 ? "32" : string.Empty;
			return text.Replace(CPU, cpu).Replace(BITS, bits);
		}
	}
}
