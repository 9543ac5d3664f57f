/*
 * Lists installed Windows applications by reading registry uninstall entries and appending MSIX
 * packages, and rebinds an app whose registry key has gone stale. The constructor opens the base
 * and installer keys once. GetInstalledPrograms takes the roots from GetUninstallKeys and walks
 * each one with GetUninstallKeyPrograms, which filters entries and builds apps through
 * GetInstalledAppFromKey. GetInstalledAppFromKey fills gaps from App Path values and the Windows
 * Installer product keys. FindReplacementRegKey first tries the old key, then its stored path,
 * then sibling keys under the parent. Cached keys are released by Dispose, while each returned app
 * keeps its own RegKey open.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Windows.Registry;
using ZalnoRia.InstalledApps.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Api to access installed Apps - via Registy
/// </summary>
[SupportedOSPlatform("windows")]
[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
public sealed class InstalledAppsRegRepository : IInstalledAppsRepository, IDisposable
{
	public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
	/// <summary>
	/// GetUninstallKeys opens this path relative to the 32-bit view of HKLM held in
	/// _localMachineKey32.
	/// </summary>
	public const string WoWUninstallKey = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
	/// <summary>
	/// GetMsixPackages opens this path under HKCU so it can attach each package's subkey, looked up
	/// by package full name, as that app's RegKey.
	/// </summary>
	public const string MsixAppModelKey = @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

	/// <summary>
	/// Opened with the 32-bit registry view; it serves as the base for opening WoWUninstallKey.
	/// </summary>
	private RegistryKey? _localMachineKey32;
	private RegistryKey? _currentUserKey;
	private RegistryKey? _usersKey;
	private RegistryKey? _clsRootKey;
	private RegistryKey? _instProductsClassesKey;
	/// <summary>
	/// Read by SetInstallerProductValues to fill a missing name, icon or language. It is null when
	/// the subkey does not exist, and the consumer then returns early.
	/// </summary>
	private RegistryKey? _instProductsKey;
	/// <summary>
	/// Products under the S-1-5-18 user data, read by SetInstallerInstallProperties; a null value
	/// disables that lookup.
	/// </summary>
	private RegistryKey? _instProductsUserDataKey;

	private readonly IMsixPackageProvider _msixProvider;

	/// <summary>
	/// Each uninstall entry's DisplayName is tested against this list with
	/// AppNameBlacklist.IsBlacklisted, and matching entries are skipped. It must be set before
	/// GetInstalledPrograms to take effect.
	/// </summary>
	public List<string> BlackListAppNames { get; set; } = [];

	public InstalledAppsRegRepository(ILoggerFactory loggerFactory, IMsixPackageProvider? msixProvider = null)
	{
		Logger = loggerFactory.CreateLogger<InstalledAppsRegRepository>();
		AppPathsService = new AppPathsService(Logger);
		_msixProvider = msixProvider ?? new MsixPackageManagerProvider(Logger);
		// Every lookup depends on the keys opened here, so this must run before any enumeration.
		InitRegistryKeys();
	}

	public ILogger Logger { get; }

	public IAppPathsService AppPathsService { get; }

	/// <summary>
	/// Releases only the keys cached by this instance. Keys handed out on returned apps or rebind
	/// results are not touched and stay owned by the caller.
	/// </summary>
	public void Dispose()
	{
		_localMachineKey32?.Dispose();
		_currentUserKey?.Dispose();
		_usersKey?.Dispose();
		_clsRootKey?.Dispose();
		_instProductsClassesKey?.Dispose();
		_instProductsKey?.Dispose();
		_instProductsUserDataKey?.Dispose();
		AppPathsService?.Dispose();
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Initialize all the registry keys
	/// </summary>
	private void InitRegistryKeys()
	{
		_localMachineKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
		_currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
		_usersKey = Microsoft.Win32.Registry.Users;
		_clsRootKey = Microsoft.Win32.Registry.ClassesRoot;

		_instProductsClassesKey = _clsRootKey.OpenSubKey(@"Installer\Products", false);
		_instProductsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Classes\Installer\Products", false);
		_instProductsUserDataKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products", false);
	}

	/// <summary>
	/// Gets registry keys for the Windows uninstall entries.
	/// </summary>
	/// <returns></returns>
	private List<RegistryKey> GetUninstallKeys()
	{
		// Missing keys are skipped, so the list may be empty. Each key returned is a new handle
		// that the caller must close, as GetInstalledPrograms does in its finally block.
		var keys = new List<RegistryKey>();

		// A 64-bit OS has two machine-wide roots, the WOW6432Node one and the native one read
		// through the 64-bit view. A 32-bit OS has only the native root. The current-user root is
		// tried in both cases.
		if (Environment.Is64BitOperatingSystem)
		{
			// x86
			var wowKey = _localMachineKey32?.OpenSubKey(WoWUninstallKey, false);
			if (wowKey != null)
			{
				keys.Add(wowKey);
			}

			// x64
			var key = RegistryKeyExtensions.OpenRegKey(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall", false, RegistryView.Registry64);
			if (key != null)
			{
				keys.Add(key);
			}
		}
		else
		{
			// 32-bit OS
			var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(UninstallKey, false);

			if (key != null)
			{
				keys.Add(key);
			}
		}

		var currUserKey = _currentUserKey?.OpenSubKey(UninstallKey, false);
		if (currUserKey != null)
		{
			keys.Add(currUserKey);
		}

		return keys;
	}

	/// <summary>
	/// Gets installed programs from the registry. Gets all programs from the (HKLM) and (HKCU) uninstall key(s).
	/// (Apps and UWP apps are not installed via Installer and are not in the registry)
	/// </summary>
	public List<IInstalledApp> GetInstalledPrograms(InstalledAppFilterOptions filter = InstalledAppFilterOptions.Applications, IEnumerable<IInstalledApp>? currentApps = null, CancellationToken ct = default)
	{
		// Materialized once so the repeated Any and GetMatch checks do not re-enumerate the
		// source. A null input becomes an empty list, which turns off all duplicate filtering.
		var currentAppList = currentApps?.ToList() ?? new List<IInstalledApp>(0);

		Trace.WriteLine("*");
		using (new StopClock(nameof(GetInstalledPrograms) + $"() filter={filter}"))
		{
			var uninstalledRegKeys = new List<IInstalledApp>();

			var keyList = GetUninstallKeys();

			foreach (var uninstKey in keyList)
			{
				try
				{
					// Enumerate all sub keys for this (HKLM) and (HKCU) sub-key.
					GetUninstallKeyPrograms(uninstKey, uninstalledRegKeys, filter, currentAppList, ct);
				}
				finally
				{
					// The finally block closes each root even when cancellation or another
					// exception escapes GetUninstallKeyPrograms.
					uninstKey?.Close();
				}
			}

			try
			{
				// GetMsixPackages is a lazy iterator, so the packages are enumerated, and its
				// exceptions are raised, inside AddRange within this try. Packages already present
				// in currentAppList are dropped.
				uninstalledRegKeys.AddRange(GetMsixPackages(ct).ExcludeAlreadyPresentByRegKey(currentAppList));
			}
			catch (OperationCanceledException ex) when (ct.IsCancellationRequested && ex.CancellationToken == ct)
			{
				// Only cancellation raised by this call's token propagates. Any other exception is
				// logged below, so the registry entries collected so far are still returned.
				throw;
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to enumerate MSIX packages.");
			}

			// Results are ordered by DisplayName, then by DisplayVersion descending, so among
			// entries with the same name the highest-ordered version comes first.
			var result = uninstalledRegKeys.OrderBy(x => x.DisplayName).ThenByDescending(x => x.DisplayVersion).ToList();

			return result;
		}
	}

	private IEnumerable<IInstalledApp> GetMsixPackages(CancellationToken ct)
	{
		// The using declaration keeps this key open until the iterator finishes or is disposed.
		// Subkeys opened from it are separate handles owned by the apps they are assigned to.
		using var packagesKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MsixAppModelKey, writable: false);

		foreach (var pkg in _msixProvider.GetPackages())
		{
			ct.ThrowIfCancellationRequested();

			var manifest = MsixPackageParser.TryReadManifest(pkg.InstallLocation);
			var app = MsixPackageParser.MapToInstalledApp(pkg, manifest);
			// Packages that MapToInstalledApp cannot map to an app are skipped.
			if (app is null)
			{
				continue;
			}

			app.AppIconFile = MsixPackageParser.ResolveMsixLogoPath(pkg.InstallLocation, manifest?.LogoRelativePath);
			// Null when the HKCU repository key or this package's subkey is absent.
			app.RegKey = packagesKey?.OpenSubKey(pkg.FullName);
			yield return app;
		}
	}

	public RegistryKeyRebindResult FindReplacementRegKey(IInstalledApp installedApp, string? preferredVersion)
	{
		// attemptedRoots records the parent keys that were searched. candidates keeps apps whose
		// keys are still open, so the catch block can dispose them.
		var identity = RegistryKeyRebindIdentity.From(installedApp, preferredVersion);
		var attemptedRoots = new List<string>();
		var candidates = new List<IInstalledApp>();

		try
		{
			// name is the display name with its version stripped. ver receives the extracted
			// version, which serves as the preferred version when the caller passes none.
			var name = installedApp.DisplayName.ExtractAppNameAndVersion(installedApp.DisplayVersion, out var ver, false);

			// First try to open the key where it last was
			RegistryKey? appKey = null;

			try
			{
				// Step one reopens the previous handle. Failures are ignored so that the
				// path-based attempt still runs.
				appKey = installedApp.RegKey.ReOpenKey(false);
			}
			catch (Exception)
			{
			}

			if (appKey != null)
			{
				// A direct hit returns with no roots searched and the key itself as the only
				// candidate.
				return RegistryKeyRebindResult.Matched(appKey, identity, attemptedRoots, [appKey.Name]);
			}

			try
			{
				if (!string.IsNullOrWhiteSpace(installedApp.RegKeyString))
				{
#pragma warning disable CA1416 // Validate platform compatibility
					// Step two opens the stored full key path in the default registry view.
					appKey = RegistryKeyExtensions.OpenRegKey(installedApp.RegKeyString, false, RegistryView.Default);
#pragma warning restore CA1416 // Validate platform compatibility
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}

			if (appKey != null)
			{
				return RegistryKeyRebindResult.Matched(appKey, identity, attemptedRoots, [appKey.Name]);
			}

			// Then search through siblings
			// go up one level in registry to the parent to find a registry key with DisplayVersion which matches
			var parentRegKeyString = installedApp.RegKeyString?.GetParentString('\\');  //e.g. "HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall";
			// Step three finds the parent, either from the old handle or by trimming the last
			// segment of the stored path. For example, "HKLM\...\Uninstall\{X}" gives
			// "HKLM\...\Uninstall". If neither yields a key, the ArgumentException is wrapped in a
			// CoreException by the outer catch.
			using var parentKey = installedApp.RegKey?.GetParentKey(false) ?? (parentRegKeyString != null ? RegistryKeyExtensions.OpenRegKey(parentRegKeyString, false, RegistryView.Default) : null) ?? throw new ArgumentException("Parent key is null: " + installedApp.RegKeyString);
			attemptedRoots.Add(parentKey.Name);
			{
				// Each sibling whose DisplayName, after ExtractAppName, equals the stripped name
				// becomes a candidate and keeps its key open. Non-matching siblings are closed.
				foreach (var childKeyName in parentKey.GetSubKeyNames())
				{
					var key = parentKey.OpenSubKey(childKeyName, false);
					if (key is null)
					{
						continue;
					}

					var displayName = key.GetString(nameof(IInstalledApp.DisplayName));
					if (string.IsNullOrWhiteSpace(displayName))
					{
						key.Dispose();
						continue;
					}

					var newName = displayName.ExtractAppName();

					if (name.EqualsX(newName))
					{
						var foundRegApp = key.CopyRegistryValues<UninstallRegKey>(false);
						var foundAppKey = GetInstalledAppFromKey(foundRegApp, key);
						if (installedApp.IsMsix)
						{
							// For MSIX the child key name is split on underscores. The family name
							// is built from the parts, and the third part is parsed as the
							// platform when at least three parts exist.
							var familyParts = childKeyName.Split('_');
							foundAppKey.IsMsix = true;
							foundAppKey.PackageFamilyName = MsixPackageParser.GetPackageFamilyName(familyParts);
							if (familyParts.Length >= 3)
							{
								foundAppKey.Platform = MsixPackageParser.ParseMsixPlatform(familyParts[2]);
							}
						}
						// Critical values are set first, then location values are copied from the
						// old app, and only after that are the remaining gaps filled.
						foundAppKey.SetCriticalValues();
						installedApp.CopyMissingLocationValues(foundAppKey);
						foundAppKey.SetMissingValues();
						candidates.Add(foundAppKey);
					}
					else
					{
						key.CloseKey();
					}
				}
			}

			// The selection is made among the candidates using the caller's preferred version, or
			// the version extracted from the old name when none is given.
			var selection = candidates.SelectReplacementApp(installedApp, preferredVersion ?? ver);
			var candidateKeys = candidates.Select(app => app.RegKeyString).Where(key => !string.IsNullOrWhiteSpace(key)).Cast<string>().ToList();
			// On a match, every other candidate's key is disposed and ownership of the selected
			// key passes to the result.
			if (selection.Disposition == InstalledAppReplacementDisposition.Matched && selection.SelectedApp?.RegKey is { } selectedKey)
			{
				foreach (var app in candidates.Where(app => !ReferenceEquals(app, selection.SelectedApp)))
				{
					app.RegKey?.Dispose();
				}

				return RegistryKeyRebindResult.Matched(selectedKey, identity, attemptedRoots, candidateKeys);
			}

			// Without a match, every candidate key is disposed. The result then carries only the
			// key path strings.
			foreach (var app in candidates)
			{
				app.RegKey?.Dispose();
			}

			if (selection.Disposition == InstalledAppReplacementDisposition.Ambiguous)
			{
				Logger.LogWarning("Registry-key rebinding for {DisplayName} is ambiguous. AttemptedRoots={AttemptedRoots}; Candidates={Candidates}", installedApp.DisplayName, string.Join(", ", attemptedRoots), string.Join(", ", candidateKeys));
				return RegistryKeyRebindResult.Ambiguous(identity, attemptedRoots, candidateKeys);
			}

			return RegistryKeyRebindResult.NotFound(identity, attemptedRoots, candidateKeys);
		}
		catch (Exception ex)
		{
			// Open candidate keys are disposed before any failure is rethrown as a CoreException.
			foreach (var app in candidates)
			{
				app.RegKey?.Dispose();
			}

			throw new CoreException("FindReplacementRegKey failed: " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Gets all installed apps from the Registry by enumerating the specified Uninstall Key.
	/// </summary>
	private void GetUninstallKeyPrograms(RegistryKey? uninstallKey, List<IInstalledApp> existingProgramList, InstalledAppFilterOptions filter, IList<IInstalledApp> currentApps, CancellationToken ct)
	{
		Trace.WriteLine("*");
		using var clock = new StopClock(nameof(GetUninstallKeyPrograms) + $"() uninstallKey={uninstallKey?.Name} existingProgramList.Count={existingProgramList?.Count}");

		// A null root leaves the list unchanged.
		if (uninstallKey is null)
		{
			return;
		}

		foreach (var subKeyName in uninstallKey.GetSubKeyNames())
		{
			// This check sits outside the per-entry try, so cancellation between subkeys
			// propagates to the caller.
			ct.ThrowIfCancellationRequested();
			try
			{
				// A subkey that cannot be opened throws here, and the empty catch at the end of
				// the loop skips that entry. Any per-entry failure therefore drops only that
				// entry.
				var appKey = uninstallKey.OpenSubKey(subKeyName, false) ?? throw new CoreException("RegistryKey: " + subKeyName + " is null.");

				var keyString = appKey.Name;

				// An entry whose key path already appears in currentApps is skipped, so only apps
				// not yet known are added.
				if (!currentApps.IsEmpty() && currentApps.Any(x => x.RegKeyString.EqualsX(keyString)))
				{
					appKey.Close();
					continue;
				}

				// An entry with SystemComponent = 1 is kept only when the filter has the
				// SystemComponents flag. The default Applications filter drops it.
				if (appKey.GetInt(nameof(UninstallRegKey.SystemComponent)) == 1 && (filter & InstalledAppFilterOptions.SystemComponents) == 0)
				{
					appKey.CloseKey();
					continue;
				}

				var regApp = appKey.CopyRegistryValues<UninstallRegKey>(false);
				regApp.RegKey = appKey;

				ct.ThrowIfCancellationRequested();

				// IF this key has no DisplayName OR Is a blacklisted name - ignore it
				if (string.IsNullOrEmpty(regApp.DisplayName) || AppNameBlacklist.IsBlacklisted(regApp.DisplayName, BlackListAppNames))
				{
					appKey.CloseKey();
					continue;
				}

				// Update entries are kept only when the filter has the Updates flag.
				if (regApp.IsUpdate && (filter & InstalledAppFilterOptions.Updates) == 0)
				{
					appKey.CloseKey();
					continue;
				}

				var installedApp = GetInstalledAppFromKey(regApp, appKey);
				ct.ThrowIfCancellationRequested();

				if (!HasUsableUninstallString(installedApp.UninstallString))
				{
					appKey.CloseKey();
					continue;
				}

				if (string.IsNullOrEmpty(installedApp.DisplayName))
				{
					continue;
				}

				// An entry matching a known app by name and version is skipped as a duplicate.
				if (currentApps.GetMatch(installedApp, installedApp.DisplayVersion) is not null)
				{
					appKey.Close();
					continue;
				}

				// The key stays open because it is now owned by the added app through its RegKey.
				existingProgramList?.Add(installedApp);
			}
			catch (Exception) { }
		}
	}

	internal static bool HasUsableUninstallString(string? uninstallString)
	{
		// Rejects null or whitespace and any string starting with two double quotes. For example,
		// "\"\" /x" is rejected while "msiexec /x{...}" is accepted.
		return !string.IsNullOrWhiteSpace(uninstallString) && !uninstallString.StartsWith("\"\"", StringComparison.Ordinal);
	}

	internal static InstalledApp MapRegistryValues(IUninstallRegKey registryValues)
	{
		ArgumentNullException.ThrowIfNull(registryValues);
		// Registry values are copied onto a new InstalledApp first, and then the MSI-specific
		// values are derived from them.
		var app = registryValues.CopyProperties<InstalledApp>();
		InstalledAppPropertiesExtension.SetMsiInstallerValues(app);
		return app;
	}

	/// <summary>
	/// Reads properties from the installer's registry keys
	/// </summary>
	/// <param name="appKey"></param>
	/// <param name="regApp"></param>
	/// <returns></returns>
	private InstalledApp GetInstalledAppFromKey(UninstallRegKey regApp, RegistryKey appKey)
	{
		var installedApp = MapRegistryValues(regApp);
		installedApp.RegKey = appKey;

		// If no InstallLocation - TRY get it from App Paths (like AppPathEntryCache)
		if (string.IsNullOrEmpty(installedApp.InstallLocation))
		{
			// Value names containing "App Path" are processed in sorted order. Each one that
			// points to an existing directory or file overwrites the previous result, so the last
			// usable value wins. A file such as "C:\Tools\a.exe" gives "C:\Tools" and a heuristic
			// executable association.
			var appPathKeys = appKey.GetValueNames().Where(x => x.ContainsX("App Path")).OrderBy(x => x).ToList();
			foreach (var valueName in appPathKeys)
			{
				var key = appKey.GetString(valueName)?.Trim();
				if (string.IsNullOrEmpty(key))
				{
					continue;
				}

				if (key.DirectoryExists(false))
				{
					installedApp.InstallLocation = key;
				}
				else if (key.FileExists())
				{
					installedApp.InstallLocation = Path.GetDirectoryName(key);
					installedApp.SetExecutableAssociation(key, Models.ExecutableAssociationConfidence.Heuristic, installedApp.InstallLocation);
				}
			}
		}

		// Only MSI-installed entries have an installer key name. InstallProperties is applied
		// first, and the Products key then fills only what is still empty.
		if (!string.IsNullOrEmpty(installedApp.InstallerKeyName))
		{
			SetInstallerInstallProperties(_instProductsUserDataKey, installedApp);
			SetInstallerProductValues(_instProductsKey, installedApp);
		}

		installedApp.SetInstallerStrings();
		installedApp.SetCriticalValues();
		return installedApp;
	}

	internal static void SetInstallerInstallProperties(RegistryKey? installerProductsKey, InstalledApp installedApp)
	{
		if (installerProductsKey == null || installedApp.InstallerKeyName.IsEmpty())
		{
			return;
		}

		using RegistryKey? key = installerProductsKey.OpenSubKey(installedApp.InstallerKeyName + @"\InstallProperties", false);
		if (key is not null)
		{
			// SystemComponent is excluded from this copy, so an entry's own visibility flag is not
			// replaced by the InstallProperties value.
			var keyX = key.CopyRegistryValues<UninstallRegKey>(true);
			// Copy most properties from InstallProperties - but not SystemComponent
			keyX.CopyProperties(installedApp, false, false, [nameof(IUninstallRegKey.SystemComponent)]);

			// Only copy the "true"
			// Copying "false" would overwrite correct values
			if (keyX.NoModify == 1)
			{
				installedApp.NoModify = 1;
			}

			if (keyX.NoRepair == 1)
			{
				installedApp.NoRepair = 1;
			}

			if (keyX.NoRemove == 1)
			{
				installedApp.NoRemove = 1;
			}

			if (keyX.NoElevateOnModify == 1)
			{
				installedApp.NoElevateOnModify = 1;
			}
		}
	}

	/// <summary>
	/// Gets details from the (HKEY_CLASSES_ROOT\Installer\Products\%PackageCode%) key.
	/// </summary>
	/// <param name="installerProductsKey"></param>
	/// <param name="installedApp"></param>
	private static void SetInstallerProductValues(RegistryKey? installerProductsKey, InstalledApp? installedApp)
	{
		if (installerProductsKey == null || installedApp!.InstallerKeyName.IsEmpty())
		{
			return;
		}

		using var context = new StopClock("GetInstallerProductValues() " + installerProductsKey.Name);

		// All three values must be set in order to return.
		var skip = !installedApp.DisplayName.IsEmpty() && !installedApp.DisplayIcon.IsEmpty() && installedApp.Language != 0;

		// Returns without opening a key when the name, the icon and a nonzero language, such as
		// 1033, are all already present.
		if (skip)
		{
			return;
		}

		using RegistryKey? key = installerProductsKey.OpenSubKey(installedApp.InstallerKeyName, false);

		if (key is not null)
		{
			// Each field is filled from the Products key only when it is still empty or zero, so
			// values read earlier are never overwritten.
			if (string.IsNullOrEmpty(installedApp.DisplayName))
			{
				installedApp.DisplayName = key.GetString("ProductName", "");
			}

			if (string.IsNullOrEmpty(installedApp.DisplayIcon))
			{
				installedApp.DisplayIcon = key.GetString("ProductIcon", "");
			}

			if (installedApp.Language == 0)
			{
				installedApp.Language = key.GetInt("Language");
			}
		}
	}
}
