/*
 * Groups executable files that share one application folder and matches them against an installed
 * app's name, version and publisher. GetMatch hands this single path to AppPathCandidateSelector
 * and wraps the chosen file together with its product agreement score.
 */
namespace ZalnoRia.InstalledApps.Models;

[Serializable()]
public class AppPath
{
    public AppPath()
    {
        // File names are compared ignoring case, so a lookup of "App.exe" finds an entry stored as
        // "app.exe".
        Files = new Dictionary<string, AppPathFile>(StringComparer.OrdinalIgnoreCase);
    }

    public AppPath(AppPathFile appPathItem)
    {
        Files = new Dictionary<string, AppPathFile>(StringComparer.OrdinalIgnoreCase)
        {
            { appPathItem.FileName, appPathItem }
        };
        AppFolder = appPathItem.AppFolder;
    }

    /// <summary>
    /// Keyed by executable file name, compared case-insensitively.
    /// </summary>
    public Dictionary<string, AppPathFile> Files { get; internal set; }

    public string AppFolder { get; set; }

    public AppPathSearchResult GetMatch(string appName, Version displayVersionFull, bool forceMatch, string publisher = null, string regCompany = null)
    {
        // The folder is passed only when forceMatch is set. The trailing predicate admits every
        // candidate.
        ExecutableAssociationResolution resolution = AppPathCandidateSelector.Select(
            [this], appName, displayVersionFull, publisher, regCompany,
            forceMatch ? AppFolder : null, forceMatch, _ => true);
        // A null resolution means no file matched, and the caller gets null instead of an empty
        // result.
        return resolution is null
            ? null
            : new AppPathSearchResult(resolution.Candidate, this, (decimal)resolution.ProductAgreement);
    }

    public override string ToString()
    {
        // The output is the folder, or an empty string when it is null, followed by one line per
        // file name.
        string files = AppFolder ?? string.Empty;
        foreach (KeyValuePair<string, AppPathFile> pair in Files)
        {
            files += "\r\n" + pair.Key;
        }
        return files;
    }
}
