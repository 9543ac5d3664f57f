namespace FENDANIA.Models.Shared;

/// <summary>A hash of an archive and the data inspected in it; Algorithm "NONE" with an empty value when there is none.</summary>
public sealed record ArtifactHash(string Algorithm, string Value);

/// <summary>One finding of the backend's static inspection of a package.</summary>
public sealed record ArtifactDetectionEvidence(string Kind, string Value);

/// <summary>A catalog category; a subcategory names its parent.</summary>
public class SWCategory
{
    public int SoftwareCategoryId { get; init; }
    public int ParentCategoryId { get; init; }
    public string CategoryName { get; init; } = string.Empty;
}

/// <summary>The service's settings for the client: its addresses and the app-name rules.</summary>
public class ClientSettings
{
    public string HomePageUrl { get; set; } = string.Empty;
    public string AdminApiUrl { get; set; } = string.Empty;
    public string LoginPageUrl { get; set; } = string.Empty;
    public string LoginRedirectUrl { get; set; } = string.Empty;
    public List<string> AppNameCleanList { get; set; } = [];
    public List<string> AppNameExcludeList { get; set; } = [];
    public List<string> AppNameExcludeIfNumberAfterList { get; set; } = [];
    public List<string> AppNameSkipLocationList { get; set; } = [];
    public List<string> MainExecValueNames { get; set; } = [];
}

/// <summary>An app the user submits to the catalog.</summary>
public sealed record SubmitAppRequest(
    string AppName,
    string AppDisplayName,
    string DisplayVersion,
    string Publisher,
    InstallPlatformType Platform,
    int Language,
    PackageType PackageType,
    bool IsCurrentUser,
    string InstallLocation,
    string InstallExecutable);

/// <summary>The page to open to finish a submission.</summary>
public sealed record SubmissionUrlResponse(string OpenUrl);
