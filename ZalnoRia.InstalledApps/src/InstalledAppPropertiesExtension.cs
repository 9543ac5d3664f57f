/*
 * Fills in and normalizes the properties of an installed-application record by way of extension
 * methods. These cover the version, install date, MSI GUID and uninstall string, install folder
 * and main executable, platform, icon and language. Every write of the executable association
 * (path, confidence, working directory) goes through SetExecutableAssociation. SetMissingValues
 * chains the version, platform, icon, language and date steps. GetPlatformType and
 * SetAppIconValues read InstallLocation and InstallExecutable, so their results depend on what
 * SetInstallLocationAndExec or SetRegistryMainExec stored before. The two settable static lists
 * are shared by every caller and steer location skipping and main-executable lookup.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;

using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Windows;
using ZalnoRia.Core.Windows.IO.LongPath;
using ZalnoRia.Core.Windows.Registry;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.InstalledApps.Services;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ZalnoRia.InstalledApps;

public static class InstalledAppPropertiesExtension
{
	/// <summary>
	/// Associates the executable with the app at the given confidence. The executable is set first,
	/// because setting it resets the confidence, then the confidence and the working folder.
	/// </summary>
	public static void SetExecutableAssociation(this IInstalledApp app, string? executable, ExecutableAssociationConfidence confidence, string? workingDirectory)
	{
		app.InstallExecutable = executable;
		app.ExecutableAssociationConfidence = confidence;
		app.InstallExecutableWorkingDirectory = workingDirectory;
	}

	/// <summary>
	/// Name fragments matched with ContainsX against AppName in SetInstallLocationAndExec; an app
	/// such as "Microsoft Windows SDK" matches "SDK" and keeps the location found so far.
	/// </summary>
	public static List<string> AppNameSkipLocationList { get; set; } = ["Development Kit", "SDK", "Microsoft .NET Framework", "Redistributable"];

	/// <summary>
	/// Registry value names read in list order by SetRegistryMainExec, where the first non-empty
	/// value wins. RegistryEvidenceCorroboratesAssociation also reads them, together with any value
	/// name containing "App Path".
	/// </summary>
	public static List<string> MainExecValueNames { get; set; } = ["DisplayName_Localized", "MainProgram"];

	/// <summary>
	/// Tries the sources in this order: the registry version values (only when DisplayVersion is
	/// empty), then DisplayVersion with '-' turned into '.', then AppExecVersion, then the file
	/// version of the uninstaller. Any exception is wrapped in a CoreException.
	/// </summary>
	public static string? GetVersionForced(this IInstalledApp app)
	{
		try
		{
			string? version;

			// without a DisplayVersion in the RegKey, we use the registry version values
			if (string.IsNullOrEmpty(app.DisplayVersion))
			{
				Version? regDwordVersion = app.Version.RegDwordIntegerVersionParse();

				// The larger of the parsed DWORD version and Major.Minor wins; with VersionMajor 2
				// and VersionMinor 5, a parsed 2.4 or a null parse is replaced by 2.5.
				Version? verMajMin = new(app.VersionMajor, app.VersionMinor);
				if (regDwordVersion == null || regDwordVersion < verMajMin)
				{
					regDwordVersion = verMajMin;
				}

				// An empty result falls through to AppExecVersion and the uninstaller file below.
				if (!regDwordVersion.IsEmpty())
				{
					return regDwordVersion.ToString();
				}
			}

			// For example, "1-2-3" becomes "1.2.3".
			version = !string.IsNullOrEmpty(app.DisplayVersion)
				? app.DisplayVersion.Replace("-", ".")
				: app.AppExecVersion?.ToString();
			if (string.IsNullOrEmpty(version))
			{
				// try the file version of the uninstaller executable as a last option
				string? filePath = app.UninstallString.GetFilePath();
				if (FileHelper.FileExists(filePath))
				{
					version = filePath.GetFileVersion().ToStringX();
				}
			}

			return version;
		}
		catch (Exception ex)
		{
			throw new CoreException($"Error in GetVersionForced: {ex.Message}", ex);
		}
	}

	/// <summary>
	/// Only acts when InstallDate is blank, and runs the lookup through a RetryOperation built with
	/// 10 and 500. If no date is found, InstallDate stays as it was.
	/// </summary>
	public static void SetInstallDateForced(this IInstalledApp app)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(app.InstallDate))
			{
				new RetryOperation(10, 500).RetryAction(() =>
				{
					// enumerate the 3 most likely location properties
					string? dirPath = app.InstallLocation;

					// Each ?? moves on only when the previous source yields null, so a folder date
					// wins over the executable date, which wins over the icon file date.
					DateTime? date = dirPath?.GetDirectoryDate() ?? app.InstallExecutable?.GetFileDate() ?? app.AppIconFile?.GetFileDate();
					if (date.HasValue)
					{
						app.InstallDate = date.Value.FormatToRegDate();
					}
				});
			}

			app.InstallDate = app.InstallDate;
		}
		catch (Exception ex)
		{
			throw new CoreException($"Error in GetInstallDateForced: {ex.Message}", ex);
		}
	}

	/// <summary>
	/// Reads InstallerGuid, which SetMsiInstallerValues sets, so that method has to run first for
	/// the generated string to carry a GUID.
	/// </summary>
	public static void SetInstallerStrings(this IInstalledApp app)
	{
		if (app.IsWindowsInstaller)
		{
			// set the uninstallstring to the resolved GUID, if not already set
			if (string.IsNullOrEmpty(app.UninstallString))
			{
				app.UninstallString = $"MsiExec.exe /x{app.InstallerGuid}";
			}
		}
	}

	/// <summary>
	/// Besides setting the WindowsInstaller flag, derives InstallerGuid and InstallerKeyName from
	/// the uninstall key name.
	/// </summary>
	public static void SetMsiInstallerValues(this IInstalledApp app)
	{
		// an msiexec uninstall string also marks a Windows Installer package
		if (!app.IsWindowsInstaller && app.UninstallString.ContainsX("msiexec"))
		{
			app.WindowsInstaller = 1;
		}

		string? keyName = app.RegKey?.Name ?? app.RegKeyString; //looks like HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{BC924AEF-CE9A-4267-80B3-10A4C4AC4A27}

		// the last segment of the key name may be the installer GUID
		string? msiGuid = keyName?.Split('\\', StringSplitOptions.None).LastOrDefault();

		// Guid.TryParse returns false for null or for a segment such as "7-Zip"; in that case both
		// fields below stay null.
		app.InstallerGuidFromKeyName = Guid.TryParse(msiGuid, out Guid resolvedGuid);
		// Cleared before the parse result is applied, so a key without a GUID never keeps stale
		// values from an earlier call.
		app.InstallerGuid = null;
		app.InstallerKeyName = null;

		if (app.InstallerGuidFromKeyName)
		{
			string guid = resolvedGuid.ToString("B").ToUpperInvariant(); // ("{BC924AEF-CE9A-4267-80B3-10A4C4AC4A27}");
			app.InstallerGuid = guid;
			app.InstallerKeyName = guid.GetGuidKeyName();
		}
	}

	/// <summary>
	/// Rejects null or empty paths, the Windows directory and anything beneath it, and paths
	/// starting with "\Package" under local or common application data. Because the separator is
	/// appended, "C:\Windows\System32\x.exe" is rejected while "C:\WindowsApps\x" passes this
	/// check.
	/// </summary>
	public static bool IsValidInstallFolder(this string? path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}

		if (path.EqualsX(WinPathHelper.WindowsDirectory) || path.StartsWithX(WinPathHelper.WindowsDirectory + @"\", false))
		{
			return false;
		}

		return !path.StartsWithX(WinPathHelper.LocalApplicationData + @"\Package", false) &&
					 !path.StartsWithX(WinPathHelper.CommonApplicationData + @"\Package", false);
	}

	/// <summary>
	/// Requires an existing file in an allowed folder, with an .exe extension unless
	/// disableExeCheck is set. It then filters uninstaller and updater names: "unins000" fails on
	/// the "unin" prefix and "FooUninstaller" on the "uninstaller" suffix, while
	/// "Uninstaler_SkipUac" is always let through by name.
	/// </summary>
	public static bool IsValidExecutable(this string? filename, bool disableExeCheck = false)
	{
		if (string.IsNullOrWhiteSpace(filename))
		{
			return false;
		}

		if (!filename.IsValidInstallFolder())
		{
			return false;
		}

		// in weird cases the uninstall string only contains a folder
		// in these cases filename is empty then.
		if ((!disableExeCheck && !filename.EndsWithX(".exe")) || !FileHelper.FileExists(filename))
		{
			return false;
		}

		string fileNameWoExt = Path.GetFileNameWithoutExtension(filename);
		bool isValidExecutable =
			fileNameWoExt.EqualsX("Uninstaler_SkipUac") ||
			(!fileNameWoExt.EqualsX("msiexec") &&
			!fileNameWoExt.StartsWithX("unin", false) &&
			!fileNameWoExt.StartsWithX("unwise", false) &&
			!fileNameWoExt.StartsWithX("update", false) &&
			!fileNameWoExt.EqualsX("remove") &&
			!fileNameWoExt.EndsWithX("uninstaller") &&
			!fileNameWoExt.EndsWithX("uninstaller_x64") &&
			!fileNameWoExt.EndsWithX("uninstaller_x86") &&
			!fileNameWoExt.EndsWithX("uninstall") &&
			!fileNameWoExt.EndsWithX("uninst") &&
			!fileNameWoExt.EndsWithX("uninstall_x64") &&
			!fileNameWoExt.EndsWithX("uninstall_x86"));

		if (isValidExecutable)
		{
			FileVersionInfo? info = filename.GetVersionInfo();
			if (info != null)
			{
				// A file whose version description contains "uninstaller" is rejected even when
				// its name passed. When no version info is available, the name-based result
				// stands.
				isValidExecutable = info.FileDescription.IndexOfX("uninstaller") == -1;
			}
		}

		return isValidExecutable;
	}

	/// <summary>
	/// Skips update entries. MSIX packages are resolved from their manifest. For all other apps the
	/// method decides whether InstallLocation can be trusted and, if needed, derives a location and
	/// executable from InstallExecutable, the uninstall string or DisplayIcon. It then picks an
	/// app-path candidate, either scoped to the location or searched globally, scans the folder for
	/// executables as a last resort, and stores the location and association.
	/// </summary>
	public static void SetInstallLocationAndExec(this IInstalledApp app, List<AppPath> appPaths)
	{
		try
		{
			using var clock = new StopClock($"SetInstallLocationAndExec() {app}...");
			string? installLocation, exec, workingDirectory;
			// The finally block still runs after this return.
			if (app.IsUpdate) // all others values come from the reference app
			{
				return;
			}

			if (app.IsMsix && FileHelper.DirectoryExists(app.InstallLocation))
			{
				// MSIX package: resolve the executable and the logo from the manifest
				MsixPackageParser.MsixManifestInfo? manifestInfo = MsixPackageParser.TryReadManifest(app.InstallLocation);
				string? primaryExec = MsixPackageParser.ResolveManifestPath(app.InstallLocation, manifestInfo?.PrimaryExecutableRelativePath);
				if (!string.IsNullOrEmpty(primaryExec))
				{
					app.SetExecutableAssociation(primaryExec, ExecutableAssociationConfidence.Trusted, app.InstallLocation);
				}

				string? logoPath = MsixPackageParser.ResolveMsixLogoPath(app.InstallLocation, manifestInfo?.LogoRelativePath);
				if (!string.IsNullOrEmpty(logoPath))
				{
					app.AppIconFile = logoPath;
				}

				return;
			}

			installLocation = app.InstallLocation ?? string.Empty;
			if (!FileHelper.DirectoryExists(installLocation))
			{
				installLocation = string.Empty;
			}

			exec = app.InstallExecutable;
			ExecutableAssociationConfidence priorExecutableConfidence = app.ExecutableAssociationConfidence;
			workingDirectory = app.InstallExecutableWorkingDirectory;
			// Counts as direct evidence when the display icon or uninstaller file lies inside the
			// location, or when the registry names the same location or executable.
			bool hasDirectInstallEvidence =
				IsDirectEvidenceWithin(installLocation, app.DisplayIcon.GetFilePath()) ||
				IsDirectEvidenceWithin(installLocation, app.UninstallString.GetFilePath()) ||
				RegistryEvidenceCorroboratesAssociation(app, installLocation, exec);
			// With InstallLocation "C:\Apps\Foo" and a Heuristic exec "C:\Apps\Foo\foo.exe" but no
			// icon or uninstaller inside the folder, this evaluates to false. The location and
			// exec are then discarded before the global app-path search below.
			bool isInstallLocationTrustWorthy = !string.IsNullOrEmpty(installLocation) &&
				((string.IsNullOrEmpty(exec) ||
				 priorExecutableConfidence == ExecutableAssociationConfidence.Trusted ||
				 hasDirectInstallEvidence ||
				 !AppPathCandidateSelector.IsDescendantOrSelf(installLocation, exec)));
			string execPath = string.Empty;
			if (!string.IsNullOrEmpty(app.InstallExecutable))
			{
				// A rooted path is used as it stands. A bare name is looked up inside the
				// location, or else matched by file-name suffix in the app paths.
				string appPathExec = app.InstallExecutable.GetFilePath();
				if (Path.IsPathRooted(appPathExec))
				{
					execPath = appPathExec;
					if (string.IsNullOrEmpty(installLocation))
					{
						installLocation = Path.GetDirectoryName(execPath);
					}

					// A Trusted prior executable makes the location trustworthy, even when the
					// location was just derived from it.
					if (priorExecutableConfidence == ExecutableAssociationConfidence.Trusted)
					{
						isInstallLocationTrustWorthy = true;
					}
				}
				else
				{
					// check if exec file exists strict in InstallLocation
					if (FileHelper.DirectoryExists(installLocation))
					{
						execPath = installLocation.FindFileInDirectory(appPathExec);
					}
					else
					{
						// The loop does not break, so the last app path with a matching file
						// decides execPath and installLocation.
						foreach (AppPath appPath in appPaths)
						{
							// search in all app paths for a matching exec file
							string? matchingExec = appPath.Files.Select(x => x.Value.FileName).FirstOrDefault(x => x.EndsWithX(appPathExec));
							if (!string.IsNullOrEmpty(matchingExec))
							{
								execPath = matchingExec;
								installLocation = Path.GetDirectoryName(execPath);
							}
						}
					}
				}
			}

			// With no location yet, the fallbacks run in order: a path from the uninstall
			// arguments, then the uninstaller's own folder, then the display icon's folder. Each
			// of these marks the location trustworthy.
			if (string.IsNullOrEmpty(installLocation))
			{
				string? filePathFromUninstall = app.UninstallString.GetFilePath(out string? argsFromUninstall);
				if (!string.IsNullOrEmpty(filePathFromUninstall))
				{
					if (!string.IsNullOrEmpty(argsFromUninstall))
					{
						string? appPathFromArgs = argsFromUninstall;
						// For args /S "C:\Apps\Foo\foo.exe", the text after the first quote is cut
						// at the second quote, giving C:\Apps\Foo\foo.exe. Without quotes, the
						// whole argument string is treated as a path.
						int startQuotes = appPathFromArgs.IndexOfX("\"");
						if (startQuotes != -1)
						{
							string stringX = appPathFromArgs[(startQuotes + 1)..];
							startQuotes = stringX.IndexOfX("\"");
							if (startQuotes > 1)
							{
								appPathFromArgs = stringX.Substring(0, startQuotes);
							}
						}

						if (IsValidInstallFolder(appPathFromArgs))
						{
							if (FileHelper.FileExists(appPathFromArgs))
							{
								if (appPathFromArgs.IsValidExecutable())
								{
									execPath = appPathFromArgs;
								}

								// A file argument becomes an exec candidate first and is then
								// reduced to its folder.
								appPathFromArgs = Path.GetDirectoryName(appPathFromArgs);
							}

							if (FileHelper.DirectoryExists(appPathFromArgs))
							{
								installLocation = appPathFromArgs ?? string.Empty;
								isInstallLocationTrustWorthy = true;
							}
						}
					}

					if (string.IsNullOrEmpty(installLocation))
					{
						if (filePathFromUninstall.IsValidInstallFolder())
						{
							string? appPathFromFile = filePathFromUninstall;
							if (FileHelper.FileExists(appPathFromFile))
							{
								appPathFromFile = Path.GetDirectoryName(appPathFromFile);
							}

							if (FileHelper.DirectoryExists(appPathFromFile))
							{
								installLocation = appPathFromFile ?? string.Empty;
								isInstallLocationTrustWorthy = true;
							}
						}
					}

					if (string.IsNullOrEmpty(execPath))
					{
						// IsValidExecutable rejects uninstaller names, so the uninstaller itself
						// is only taken when it passes those filters.
						if (filePathFromUninstall.IsValidExecutable())
						{
							execPath = filePathFromUninstall;
						}
					}
				}

				if (string.IsNullOrEmpty(installLocation))
				{
					// or using the icon path as a fallback
					string? iconPath = app.DisplayIcon.GetFilePath();
					if (!string.IsNullOrEmpty(iconPath) &&
						iconPath.IsValidInstallFolder())
					{
						// using displayicon as the final location
						string? path = Path.GetDirectoryName(iconPath);
						installLocation = path;
						isInstallLocationTrustWorthy = true;
						// the prereq check for strict exe path wins here
						if (iconPath.IsValidExecutable())
						{
							execPath = iconPath;
						}
					}
				}
			}

			// The prior confidence survives only when the final exec equals the prior one. Any
			// newly derived exec is marked Heuristic.
			ExecutableAssociationConfidence execConfidence =
				!string.IsNullOrEmpty(execPath) && execPath.EqualsX(exec)
					? priorExecutableConfidence
					: ExecutableAssociationConfidence.Heuristic;

			foreach (string ignoredPathSegment in AppNameSkipLocationList)
			{
				if (app.AppName.ContainsX(ignoredPathSegment))
				{
					// SDKs and runtimes keep the location found so far, without searching the app paths
					app.InstallLocation = installLocation;
					app.SetExecutableAssociation(execPath, execConfidence, workingDirectory);
					return;
				}
			}

			string cleanedName = app.AppName.CleanAppName();

			if (isInstallLocationTrustWorthy)
			{
				// The scoped search may replace the exec, working folder and confidence, but it
				// keeps the location already found.
				ExecutableAssociationResolution? directCandidate = AppPathCandidateSelector.Select(
					appPaths,
					cleanedName,
					app.DisplayVersion.ToVersion(true),
					app.Publisher,
					app.RegCompany,
					installLocation);
				if (directCandidate != null)
				{
					execPath = directCandidate.Executable;
					workingDirectory = directCandidate.WorkingDirectory;
					execConfidence = directCandidate.Confidence;
				}
			}

			// An untrusted location is wiped, and the globally selected candidate then supplies
			// the location as well as the exec.
			if (!isInstallLocationTrustWorthy)
			{
				installLocation = string.Empty;
				execPath = string.Empty;
				workingDirectory = null;
				execConfidence = ExecutableAssociationConfidence.NotEstimated;

				ExecutableAssociationResolution? searchAppPaths = AppPathCandidateSelector.Select(
					appPaths,
					cleanedName,
					app.DisplayVersion.ToVersion(true),
					app.Publisher,
					app.RegCompany);
				if (searchAppPaths != null)
				{
					installLocation = searchAppPaths.Location;
					execPath = searchAppPaths.Executable;
					workingDirectory = searchAppPaths.WorkingDirectory;
					execConfidence = searchAppPaths.Confidence;
				}
			}

			// Runs only on the trusted path, because the untrusted branch leaves
			// isInstallLocationTrustWorthy false.
			if (string.IsNullOrEmpty(execPath) && isInstallLocationTrustWorthy)
			{
				if (LongPathDirectory.Exists(installLocation))
				{
					// search for any app to fix a missing location
					// -> search for exec
					List<string> searchPaths = LongPathDirectory.EnumerateFiles(installLocation, "*.exe;*.dll").ToList();
					// Top-level .exe files are tried first, then the recursive listing, then .dll
					// files from the last listing.
					List<string> files = [.. searchPaths.Where(x => x.EndsWithX(".exe") && x.IsValidExecutable())];
					if (!files.Any())
					{
						// -> search subfolders for exec
						searchPaths = LongPathDirectory.EnumerateFiles(installLocation, "*.exe;*.dll", true).ToList();
						files = [.. searchPaths.Where(x => x.EndsWithX(".exe") && x.IsValidExecutable())];
					}

					if (!files.Any())
					{
						files = [.. searchPaths.Where(x => x.EndsWithX(".dll") && x.IsValidExecutable())];
					}

					// try to use a know application over the just first one
					if (files.Count != 0)
					{
						// Among the found files, those whose path is an app-path file key
						// (compared case-insensitively) are preferred, and the alphabetically
						// first of them is taken. Otherwise the first file with a version is used,
						// and failing that the first file.
						HashSet<string> appPathExecutables = appPaths
							.SelectMany(path => path.Files.Keys)
							.ToHashSet(StringComparer.OrdinalIgnoreCase);
						List<string> knownExecutables = [.. files.Where(appPathExecutables.Contains)];
						if (knownExecutables.Count != 0)
						{
							execPath = knownExecutables
								.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
								.First();
						}

						if (string.IsNullOrEmpty(execPath))
						{
							foreach (string fileInfo in files)
							{
								Version? fv = fileInfo.GetFileVersion();
								if (fv != null)
								{
									execPath = fileInfo;
									break;
								}
							}
						}

						// if it can't be verified or is still empty, use the first one
						if (execPath.IsEmpty())
						{
							execPath = files[0];
						}
					}
				}

				// if we don't have an install location, use the exec file location
				if (!execPath.IsEmpty() && installLocation.IsEmpty())
				{
					installLocation = Path.GetDirectoryName(execPath);
				}
			}

			app.InstallLocation = installLocation;
			app.SetExecutableAssociation(execPath, execConfidence, workingDirectory);
		}
		finally
		{
			// reset and re-apply the association so the stored values stay consistent
			string? initialExec = app.InstallExecutable;
			// Runs on every exit, including the early returns for updates, MSIX packages and
			// skip-list names, and also when an exception propagates.
			ExecutableAssociationConfidence initialConfidence = app.ExecutableAssociationConfidence;
			string? initialWorkingDirectory = app.InstallExecutableWorkingDirectory;
			app.SetExecutableAssociation(null, ExecutableAssociationConfidence.NotEstimated, null);
			app.SetExecutableAssociation(initialExec, initialConfidence, initialWorkingDirectory);
		}
	}

	/// <summary>
	/// True only for a rooted, existing file inside the given location; relative paths never count
	/// as evidence.
	/// </summary>
	private static bool IsDirectEvidenceWithin(string? installLocation, string? evidencePath)
	{
		return !string.IsNullOrWhiteSpace(installLocation) &&
			!string.IsNullOrWhiteSpace(evidencePath) &&
			Path.IsPathRooted(evidencePath) &&
			FileHelper.FileExists(evidencePath) &&
			AppPathCandidateSelector.IsDescendantOrSelf(installLocation, evidencePath);
	}

	/// <summary>
	/// Corroborates when the key's InstallLocation value, with quotes trimmed and a file reduced to
	/// its folder, equals the location. It also does so when an existing file named by a main-exec
	/// value or an "App Path" value equals the executable.
	/// </summary>
	private static bool RegistryEvidenceCorroboratesAssociation(IInstalledApp app, string installLocation, string? executable)
	{
		if (app.RegKey == null || string.IsNullOrWhiteSpace(installLocation))
		{
			return false;
		}

		string? registryInstallLocation = app.RegKey.GetString("InstallLocation", "")?.Trim().Trim('"');
		if (!string.IsNullOrWhiteSpace(registryInstallLocation))
		{
			if (FileHelper.FileExists(registryInstallLocation))
			{
				registryInstallLocation = Path.GetDirectoryName(registryInstallLocation);
			}

			if (PathsEqual(installLocation, registryInstallLocation))
			{
				return true;
			}
		}

		if (string.IsNullOrWhiteSpace(executable))
		{
			return false;
		}

		// Distinct, compared case-insensitively, means a name present both in MainExecValueNames
		// and among the key's values is read only once.
		foreach (string valueName in MainExecValueNames.Concat(app.RegKey.GetValueNames().Where(name => name.ContainsX("App Path"))).Distinct(StringComparer.OrdinalIgnoreCase))
		{
			string? registryExecutable = app.RegKey.GetString(valueName, "").GetFilePath();
			if (FileHelper.FileExists(registryExecutable) && PathsEqual(executable, registryExecutable))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Compares full paths without trailing separators, case-insensitively, so "C:\Apps\Foo\"
	/// equals "c:\apps\foo". Blank input or a GetFullPath exception gives false.
	/// </summary>
	private static bool PathsEqual(string? left, string? right)
	{
		try
		{
			return !string.IsNullOrWhiteSpace(left) &&
				!string.IsNullOrWhiteSpace(right) &&
				Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
					.Equals(Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex)
		{
			Trace.WriteLine(ex);
			return false;
		}
	}

	/// <summary>
	/// Defaults the host to the current architecture snapshot. On Arm64, non-MSIX apps are
	/// classified from an executable, the name, uninstall arguments, install source and x86 hints.
	/// On other hosts the checks are: a defined MSIX platform, an x86 host, "x64" then "x86" text
	/// hints, folder and key guesses when no executable exists, and finally the binary header.
	/// </summary>
	public static PlatformType GetPlatformType(this IInstalledApp app, CpuArch? host = null)
	{
		PlatformType type = PlatformType.Undefined;

		host ??= WindowsArchitectureCapabilities.Current.Snapshot.Host;

		if (host == CpuArch.Arm64)
		{
			if (app.IsMsix)
			{
				return app.Platform;
			}

			// Only the uninstall arguments are used; the returned path is discarded.
			app.UninstallString.GetFilePath(out string? uninstallArgs);
			// A Trusted InstallExecutable is used directly. Otherwise the MainProgram value is
			// resolved against the location, and failing that a unique executable in the location
			// is used.
			string? executablePath = app.ExecutableAssociationConfidence == ExecutableAssociationConfidence.Trusted
				? app.InstallExecutable
				: InstalledArchitectureClassifier.ResolveExecutablePath(app.RegKey?.GetString("MainProgram", ""), app.InstallLocation)
					?? InstalledArchitectureClassifier.FindUniqueExecutable(app.InstallLocation);
			ObservedArchitecture observedArchitecture = InstalledArchitectureClassifier.Classify(new(null, executablePath, app.DisplayName, uninstallArgs, app.InstallSource, PreferProgramFilesX86: (app.RegKey?.Name.Contains("\\WOW6432Node\\", StringComparison.OrdinalIgnoreCase) ?? false) || IsUnderX86ProgramFiles(app.InstallLocation)));
			return observedArchitecture.ToPlatformType();
		}

		if (app.IsMsix && app.Platform != PlatformType.Undefined)
		{
			return app.Platform;
		}

		if (host == CpuArch.X86)
		{
			return PlatformType.x86;
		}

		type = PlatformType.Undefined;

		string? file = app.UninstallString.GetFilePath(out string? argsStr);
		// "x64" is checked before "x86", so a name containing both is classified as x64.
		if (app.DisplayName.ContainsX("x64") || argsStr.ContainsX("x64") ||
			app.InstallSource.ContainsX("x64"))
		{
			return PlatformType.x64;
		}

		if (app.DisplayName.ContainsX("x86") || argsStr.ContainsX("x86") ||
			app.InstallSource.ContainsX("x86"))
		{
			return PlatformType.x86;
		}

		string? execPath = app.InstallExecutable;
		if (!FileHelper.FileExists(execPath))
		{
			// With no readable executable, a missing key or a WOW6432Node key suggests x86, and an
			// existing folder under a Program Files root then overrides that guess.
			if (app.RegKey == null ||
				app.RegKey.Name.IndexOfX(@"\WOW6432Node\") != -1)
			{
				type = PlatformType.x86;
			}

			if (FileHelper.DirectoryExists(app.InstallLocation))
			{
				// Program Files (x86) is tested first because "C:\Program Files" is also a prefix
				// of "C:\Program Files (x86)".
				if (app.InstallLocation.StartsWithX(WinPathHelper.ProgramFilesX86))
				{
					return PlatformType.x86;
				}
				else if (app.InstallLocation.StartsWithX(WinPathHelper.ProgramFiles))
				{
					return PlatformType.x64;
				}
			}

			return type;
		}

		// When the working folder differs from the location, a file with the same name there is
		// preferred; for example, "D:\Work" with "C:\Apps\foo.exe" tries "D:\Work\foo.exe".
		if (!string.IsNullOrEmpty(app.InstallExecutableWorkingDirectory) &&
			!app.InstallExecutableWorkingDirectory.TrimEnd('\\').EqualsX(app.InstallLocation))
		{
			string? newPath = Path.Combine(app.InstallExecutableWorkingDirectory, execPath.GetFileName());
			if (FileHelper.FileExists(newPath))
			{
				execPath = newPath;
			}
		}

		// On this path type is still Undefined, so an unreadable file or an unrecognized binary
		// yields Undefined.
		if (!execPath.TryOpenFileWithReadAccess())
		{
			return type;
		}

		PlatformType exeType = BinaryPlatformDetector.GetPlatformInfo(execPath).ToPlatformType();
		if (exeType == PlatformType.Undefined)
		{
			exeType = type;
		}

		return exeType;
	}

	private static bool IsUnderX86ProgramFiles(string? path) =>
		!string.IsNullOrWhiteSpace(path) &&
		!string.IsNullOrWhiteSpace(WinPathHelper.ProgramFilesX86) &&
		AppPathCandidateSelector.IsDescendantOrSelf(WinPathHelper.ProgramFilesX86, path);

	/// <summary>
	/// Leaves an existing MSIX logo alone. Otherwise it resolves the icon through a RetryOperation
	/// built with 3 and 500, in this order: the DisplayIcon path with its index, that name under
	/// the system directory, InstallExecutable, then a file found under InstallLocation, and
	/// finally "install.msi".
	/// </summary>
	public static void SetAppIconValues(this IInstalledApp app)
	{
		if (app.IsMsix && FileHelper.FileExists(app.AppIconFile))
		{
			// an existing MSIX logo is kept
			return;
		}

		try
		{
			RetryOperation retryOperation = new RetryOperation(3, 500);
			retryOperation.RetryAction(() =>
			{
				string? appIconFile = app.DisplayIcon?.TrimEnd('\\');
				appIconFile = appIconFile.GetFilePath(out string? indexStr, true);
				// A missing or non-numeric index becomes -1. The index is kept when
				// InstallExecutable or a found file replaces the icon path.
				int correctIconPathIndex = string.IsNullOrEmpty(indexStr) ? -1 : indexStr.ToInt(-1);
				if (!appIconFile.IsEmpty() && !FileHelper.FileExists(appIconFile))
				{
					// Path.Combine returns the second argument unchanged when it is rooted, so
					// only a relative name such as "shell32.dll" is resolved against the system
					// directory.
					string? altIconPath = Path.Combine(Environment.SystemDirectory, appIconFile);
					if (FileHelper.FileExists(altIconPath))
					{
						appIconFile = altIconPath;
					}
				}

				if (!FileHelper.FileExists(appIconFile))
				{
					if (FileHelper.FileExists(app.InstallExecutable))
					{
						appIconFile = app.InstallExecutable;
					}
					else if (FileHelper.DirectoryExists(app.InstallLocation))
					{
						try
						{
							string? possibleIcons = Directory.GetFiles(app.InstallLocation, "*.ico", SearchOption.AllDirectories).FirstOrDefault();
							if (!possibleIcons.IsEmpty())
							{
								appIconFile = possibleIcons;
							}

							// A found .exe overrides a found .ico, because this second search
							// assigns whenever it finds a file.
							possibleIcons = Directory.GetFiles(app.InstallLocation, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
							if (!possibleIcons.IsEmpty())
							{
								appIconFile = possibleIcons;
							}
						}
						catch (UnauthorizedAccessException ex)
						{
							Trace.WriteLine(ex);
						}
					}
				}

				if (!FileHelper.FileExists(appIconFile))
				{
					if (appIconFile.IsEmpty())
					{
						appIconFile = "install.msi";
					}

					// A file that still does not exist is stored with index 0.
					correctIconPathIndex = 0;
				}

				app.AppIconFileIndex = correctIconPathIndex;
				app.AppIconFile = appIconFile;
			});
		}
		catch (Exception ex)
		{
			throw new CoreException($"Error in SetAppIconValues: {ex.Message}", ex);
		}
	}

	/// <summary>
	/// Takes the first non-empty value in MainExecValueNames order, with Heuristic confidence and
	/// the value's directory as working folder. Without a RegKey nothing is changed.
	/// </summary>
	public static void SetRegistryMainExec(this IInstalledApp app)
	{
		foreach (string valueName in MainExecValueNames)
		{
			string? mainPath = app.RegKey?.GetString(valueName, "");

			if (!string.IsNullOrEmpty(mainPath))
			{
				app.SetExecutableAssociation(mainPath, ExecutableAssociationConfidence.Heuristic, mainPath.GetDirectoryPath());
				break;
			}
		}
	}

	/// <summary>
	/// Sets the main exec from the registry and splits DisplayName into AppName and a version.
	/// DisplayVersion takes that version when it is empty or lower; if the name yields 2.1 and
	/// DisplayVersion is 2.0, DisplayVersion becomes 2.1.
	/// </summary>
	public static void SetCriticalValues(this IInstalledApp app)
	{
		app.SetRegistryMainExec();
		app.AppName = app.DisplayName.ExtractAppNameAndVersion(app.DisplayVersion, out string version, false);
		app.DisplayNameVersion = version;
		if (!string.IsNullOrEmpty(version))
		{
			if (string.IsNullOrEmpty(app.DisplayVersion))
			{
				app.DisplayVersion = version;
			}
			else
			{
				Version newDisplay = version.ToVersion(true);
				if (app.DisplayVersion.ToVersion() < newDisplay)
				{
					app.DisplayVersion = version;
				}
			}
		}
	}

	/// <summary>
	/// Runs the steps in this order: version, platform, file version info, icon, language, install
	/// date. SetLanguage reads AppIconFile, so the icon step has to come first. MSIX apps keep an
	/// existing logo and a non-zero language. Exceptions are traced and rethrown.
	/// </summary>
	public static void SetMissingValues(this IInstalledApp app)
	{
		bool preserveMsixOwnedPlatformAndLogo = app.IsMsix;
		try
		{
			app.DisplayVersion = app.GetVersionForced();
			app.Platform = app.GetPlatformType();

			((ILocalApp)app).SetFileVersionInfo();
			if (!preserveMsixOwnedPlatformAndLogo || !FileHelper.FileExists(app.AppIconFile))
			{
				app.SetAppIconValues();
			}

			if (!preserveMsixOwnedPlatformAndLogo || app.Language == 0)
			{
				app.SetLanguage();
			}

			app.SetInstallDateForced();
		}
		catch (Exception ex)
		{
			Trace.WriteLine(ex.ToString());
			throw;
		}
	}

	/// <summary>
	/// Fills only what dest lacks. The association is copied as a whole triple, so dest also takes
	/// the source's confidence and working folder.
	/// </summary>
	public static void CopyMissingLocationValues(this IInstalledApp source, IInstalledApp dest)
	{
		if (string.IsNullOrEmpty(dest.InstallLocation))
		{
			dest.InstallLocation = source.InstallLocation;
		}

		if (string.IsNullOrEmpty(dest.InstallExecutable))
		{
			dest.SetExecutableAssociation(source.InstallExecutable, source.ExecutableAssociationConfidence, source.InstallExecutableWorkingDirectory);
		}
	}

	/// <summary>
	/// Tries the binary language first, then the version info of an .exe AppIconFile, then registry
	/// values whose names contain "language", sorted by name. It stops at the first positive value
	/// and returns early when there is no RegKey.
	/// </summary>
	private static void SetLanguage(this IInstalledApp app)
	{
		try
		{
			// binary base values
			((ILocalApp)app).SetLanguage();
			// but appending other values, as the first ones aren't always correct, due to language-neutral installers
			if (app.Language == 0)
			{
				try
				{
					string? appIconFile = app.AppIconFile;
					if (FileHelper.FileExists(appIconFile) && Path.GetExtension(appIconFile).EqualsX(".exe"))
					{
						FileVersionInfo? info = appIconFile.GetVersionInfo();
						if (info != null)
						{
							app.Language = CultureHelper.GetLCIDFromName(info.Language);
						}
					}
				}
				catch (Exception ex)
				{
					// This exception is caught by the outer handler and wrapped a second time.
					throw new CoreException($"Error SetLanguage() from AppIconFile: {app.AppIconFile}", ex);
				}
			}

			// fallback: using the information from the registry entries
			if (app.Language == 0)
			{
				// many apps do have language information in their reg keys
				RegistryKey? appRegKey = app.RegKey;
				if (appRegKey == null)
				{
					return;
				}

				List<string> keyValueNames =
					appRegKey.GetValueNames().Where(x => x.ContainsX("language")).OrderBy(x => x).ToList();
				foreach (string keyValue in keyValueNames)
				{
					string? valueString = appRegKey.GetString(keyValue, "")?.Trim();
					if (string.IsNullOrEmpty(valueString))
					{
						continue;
					}

					// Sometimes a culture or a LCID is stored
					app.Language =
						valueString.IsNumericOnly() ? valueString.ToInt() : CultureHelper.GetLCIDFromName(valueString);
					if (app.Language > 0)
					{
						break;
					}
				}
			}
		}
		catch (Exception ex)
		{
			throw new CoreException($"Error in SetLanguage: {ex.Message}", ex);
		}
	}
}
