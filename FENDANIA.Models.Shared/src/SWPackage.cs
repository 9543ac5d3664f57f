using ZalnoRia.Core.Common.Http;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared;

/// <summary>
/// The physical installer package downloaded to perform a software agent installation.
/// </summary>
[SuppressMessage("Minor Code Smell", "S101:Types should be named in PascalCase", Justification = "<Pending>")]
public class SWPackage
{
    /// <summary>
    /// Uniqueidentifier of the package returned by backend.
    /// </summary>
    public Guid PackageUid { get; init; }
    /// <summary>
    /// Version of agent being installed.
    /// </summary>
    public string AppDisplayVersion { get; init; }
    /// <summary>
    /// Source of the package being installed.
    /// </summary>
    public string InstallerFile { get; init; } = string.Empty;
    ///<inheritdoc cref="HttpClientOptions"/>
    public HttpClientOptions HttpOptions { get; init; }

    /// <summary>
    /// User agent provided to the download endpoint, so that the backend can track the traffic.
    /// </summary>
    public string? UserAgent { get; init; }
    /// <summary>
    /// Notifies the backend if the download must be broken down in chunks.
    /// </summary>
    [JsonPropertyName("GetStream")]
    public bool UseBackendStream { get; init; }
    /// <summary>
    /// indicates if the server failed to assess the package.
    /// </summary>
    public bool HasError { get; init; }

    /// <summary>
    /// Optional website providing credit to the Client.
    /// </summary>
    public string? Referrer { get; init; }

    /// <summary>
    /// MD5 package hashing was retired. Always null. Use <see cref="ContentHash"/>.
    /// </summary>
    [Obsolete("MD5 package hashing was retired; use ContentHash. Always null.")]
    public string? HashValue { get; init; }

    /// <summary>
    /// A hash of the archive and the inspected data.
    /// </summary>
    public ArtifactHash? ArtifactHash { get; init; }

    /// <summary>
    /// The install scope the backend inspected the package as.
    /// </summary>
    public InstallScopeType InspectedPackageScope { get; init; }

    /// <summary>
    /// The backend inspection schema version that produced <see cref="ArtifactHash"/>.
    /// </summary>
    public int InspectionSchemaVersion { get; init; }

    /// <summary>
    /// A hash of the installer package being downloaded.
    /// </summary>
    public ContentHash? ContentHash { get; init; }

    /// <summary>
    /// Size of the package being downloaded in bytes. This can be compared to actual download size.
    /// </summary>
    public long DownloadSize { get; init; }
    /// <summary>
    /// Locale identifier that the Operating System must be using. If the identifier is 0, then it is ignored.
    /// </summary>
    public int Lcid { get; init; }
    /// <summary>
    /// The platform the software agent is designed to run on.
    /// </summary>
    public InstallPlatformType PlatformType { get; init; }
    /// <summary>
    /// The Uri to package path or an empty string if none is available. If it is not an empty string, then it must lead to a valid download.
    /// </summary>
    public string? DownloadUrl { get; init; } = string.Empty;
    /// <summary>
    /// Error response from the service endpoint. If it isn't empty, then the report has failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
    /// <inheritdoc cref="PrivilegeRequirement"/>
    public PrivilegeRequirement PrivilegeRequirement { get; init; } = PrivilegeRequirement.InstallerManaged;
    /// <inheritdoc cref="RequestedExecutionLevel"/>
    public RequestedExecutionLevel RequestedExecutionLevel { get; init; } = RequestedExecutionLevel.Inconclusive;

    /// <summary>
    /// Static-inspection evidence for the package classification.
    /// </summary>
    public IReadOnlyList<ArtifactDetectionEvidence> InspectionEvidence { get; init; } = [];
    /// <summary>
    /// When the package was last checked for updates; null when unknown.
    /// </summary>
    public DateTime? PackageLastUpdateCheck { get; init; }

    /// <summary>
    /// Creates a descriptive message for debugging.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Only DownloadUrl is reported, followed by a trailing space. If DownloadUrl is null,
        // string concatenation treats it as empty and the result is "DownloadUrl= ". Hashes,
        // errors and sizes never appear here.
        return "DownloadUrl=" + this.DownloadUrl + " ";
    }
}
