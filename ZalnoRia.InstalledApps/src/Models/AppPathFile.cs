/*
 * Describes one executable found for an installed app, built from a shortcut or path entry. When
 * the file name passes the executable check, the constructor reads its size and version metadata
 * from disk. Setters on ShortcutName, FileName, FileDescription and ProductName keep the derived
 * names and the validity flag in step, so the JSON-ignored values are rebuilt on deserialization.
 * MergeEvidenceFrom fills gaps from another record of the same file, and GetAppNameMatch scores
 * the names with AppPathCandidateSelector.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Serialization;
using ZalnoRia.Core;

namespace ZalnoRia.InstalledApps.Models;

[Serializable]
public class AppPathFile
{
	private bool _isValidExecutable;
	private string _fileDescription;
	private string _productName;
	private string _companyName;
	private string _fileName = string.Empty;
	private string _shortcutName = string.Empty;

	public AppPathFile()
	{
	}
	public AppPathFile(string appFolder, string shortcutFileName, string fileName, string arguments, string workingDirectory, AppPathSource source = AppPathSource.Unknown)
	{
		try
		{
			// A failure while deriving the shortcut name is traced and left empty instead of
			// aborting construction.
			try
			{
				ShortcutName = string.IsNullOrWhiteSpace(shortcutFileName) ? string.Empty : Path.GetFileNameWithoutExtension(shortcutFileName);
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.ToString());
			}
			ShortcutPath = shortcutFileName;
			AppPathSource = source;
			AppFolder = appFolder ?? string.Empty;
			FileName = fileName ?? string.Empty;
			Arguments = arguments ?? string.Empty;
			WorkingDirectory = workingDirectory?.TrimEnd('\\') ?? string.Empty;
			// Check
			if (!IsValidExecutable)
			{
				// An invalid executable keeps a zero FileSize and no version metadata; the file is
				// never opened.
				return;
			}
			FileInfo fi = new FileInfo(FileName);
			FileSize = fi.Exists ? fi.Length : 0;
			if (fi.Exists)
			{
				var fileVersion = FileName.GetVersionInfo();
				if (fileVersion != null)
				{
					FileFullVersion = fileVersion.GetFileVersion(getFullVersion: true);
					FileDescription = fileVersion.FileDescription;
					ProductName = fileVersion.ProductName;
					CompanyName = fileVersion.CompanyName;
				}
			}
		}
		catch (Exception ex)
		{
			// Any other failure is rethrown as CoreException carrying the folder and file name.
			throw new CoreException($"Error in AppPathFile.ctor (appFolder={appFolder}, fileName={fileName}): {ex.Message}", ex);
		}
	}

	[JsonIgnore]
	public bool IsValidExecutable => _isValidExecutable;
	public AppPathSource AppPathSource { get; set; } = AppPathSource.Unknown;

	public string ShortcutName
	{
		get => _shortcutName;
		set
		{
			// The stored name is the cleaned value, while ShortcutAppName is extracted from the
			// raw value.
			_shortcutName = value.CleanAppName();
			ShortcutAppName = value.ExtractAppName();
		}
	}
	[JsonIgnore]
	public string ShortcutAppName { get; set; }

	public string ShortcutPath { get; set; }
	public string AppFolder { get; set; } = null;
	public string FileName
	{
		get => _fileName;
		set
		{
			_fileName = value;
			// Every assignment, including deserialization, recomputes the validity flag.
			_isValidExecutable = InstalledAppPropertiesExtension.IsValidExecutable(_fileName);
		}
	}
	public string Arguments { get; set; }
	public string WorkingDirectory { get; set; }
	public long FileSize { get; set; }
	public Version FileFullVersion { get; set; }
	public string FileDescription
	{
		get => _fileDescription;
		set
		{
			_fileDescription = value;
			FileDescriptionAppName = value?.ExtractAppName();
		}
	}
	[JsonIgnore]
	public string FileDescriptionAppName { get; private set; }
	public string ProductName
	{
		get => _productName;
		set
		{
			_productName = value;
			ProductNameAppName = value?.ExtractAppName();
		}
	}
	[JsonIgnore]
	public string ProductNameAppName { get; private set; }
	public string CompanyName
	{
		get => _companyName;
		set => _companyName = value?.Trim();
	}

	/// <summary>
	/// Returns null when no name agrees; otherwise the numeric enum value of the best agreement
	/// becomes the match percent.
	/// </summary>
	public AppPathSearchResult GetAppNameMatch(string appName) =>
		new[] { ShortcutName, FileDescription, ProductName }
			.Select(name => AppPathCandidateSelector.CompareProductIdentity(appName, name!, CompanyName!))
			.Max() is var agreement && agreement != AppPathProductAgreement.None
			? new AppPathSearchResult(this, (decimal)agreement)
			: null;

	/// <summary>
	/// The copy is shallow, so reference-typed members are shared with the original.
	/// </summary>
	public AppPathFile Clone() => (AppPathFile)MemberwiseClone();

	/// <summary>
	/// Only fills gaps: strings and the version when null, ShortcutName when empty, FileSize when
	/// zero. AppPathSource is raised only to a higher enum value.
	/// </summary>
	internal void MergeEvidenceFrom(AppPathFile candidate)
	{
		ArgumentNullException.ThrowIfNull(candidate);
		if (string.IsNullOrEmpty(ShortcutName) && !string.IsNullOrEmpty(candidate.ShortcutName))
			ShortcutName = candidate.ShortcutName;
		ShortcutPath ??= candidate.ShortcutPath;
		Arguments ??= candidate.Arguments;
		WorkingDirectory ??= candidate.WorkingDirectory;
		FileDescription ??= candidate.FileDescription;
		ProductName ??= candidate.ProductName;
		CompanyName ??= candidate.CompanyName;
		FileFullVersion ??= candidate.FileFullVersion;
		if (FileSize == 0 && candidate.FileSize > 0)
			FileSize = candidate.FileSize;
		if (candidate.AppPathSource > AppPathSource)
			AppPathSource = candidate.AppPathSource;
	}

	public override string ToString()
	{
		return $"{FileSize} {FileName}";
	}
}

[Serializable]
public class AppPathItemCollection : List<AppPathFile>
{
}
