// Part of the stand-in for the QuickInstaller web service: the app catalog it serves, read from a JSON file.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.Updates;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.Json;

namespace QuickInstaller.Service;

/// <summary>A catalog installer as written in the catalog file: an SWInstaller plus the file (relative to the catalog) whose bytes are its package.</summary>
public sealed class CatalogInstaller : SWInstaller
{
    public string PackageFile { get; set; } = string.Empty;
}

public sealed record CatalogFile(
    DateTimeOffset DefinitionUpdateTime,
    string MinimumClientVersion,
    ClientSettings ClientSettings,
    List<SWCategory> Categories,
    List<SWLicenseType> LicenseTypes,
    List<CatalogInstaller> Installers);

/// <summary>One installer with its package bytes and their SHA-256 (lowercase hex).</summary>
public sealed record CatalogPackage(CatalogInstaller Installer, byte[] Content, string Sha256)
{
    public ContentHash ContentHash => new(ContentHashAlgorithm.Sha256, Sha256);
}

public sealed class Catalog
{
    public const int BrowsePageSize = 20;

    /// <summary>The Browse page's search length: shorter text searches the checked categories even with "all categories".</summary>
    public const int CategorySearchLength = 3;

    /// <summary>The catalog file may name enums by name or number.</summary>
    private static readonly JsonSerializerOptions FileOptions = new(JsonHelper.DefaultJsonSerializer) { Converters = { new JsonStringEnumConverter() } };

    private static readonly Comparer<byte[]> ByteOrder = Comparer<byte[]>.Create((left, right) => left.AsSpan().SequenceCompareTo(right));

    private readonly CatalogFile _file;
    private readonly Dictionary<Guid, CatalogPackage> _packages;

    private Catalog(CatalogFile file, Dictionary<Guid, CatalogPackage> packages)
    {
        _file = file;
        _packages = packages;
        MinimumClientVersion = Version.Parse(file.MinimumClientVersion);
    }

    public DateTimeOffset DefinitionUpdateTime => _file.DefinitionUpdateTime;
    public Version MinimumClientVersion { get; }

    /// <summary>Reads the catalog and each installer's package file; the size and SHA-256 of every package come from its file.</summary>
    public static Catalog Load(string file)
    {
        var root = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var catalog = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(file), FileOptions)
            ?? throw new InvalidDataException($"{file} holds no catalog.");
        var packages = new Dictionary<Guid, CatalogPackage>();
        foreach (var installer in catalog.Installers)
        {
            var content = File.ReadAllBytes(Path.Combine(root, installer.PackageFile));
            installer.DownloadSize = content.Length;
            packages.Add(installer.PackageUid, new CatalogPackage(installer, content, Convert.ToHexStringLower(SHA256.HashData(content))));
        }

        return new Catalog(catalog, packages);
    }

    /// <summary>The enabled installer with this uid, or null.</summary>
    public CatalogPackage? Find(Guid packageUid) =>
        _packages.TryGetValue(packageUid, out var package) && package.Installer.Status == SWInstallerStatusEnum.Enabled ? package : null;

    private IEnumerable<CatalogPackage> Offered => _packages.Values.Where(package => package.Installer.Status == SWInstallerStatusEnum.Enabled);

    /// <summary>Unknown asks for no platform in particular; otherwise the installer must share a platform flag with it.</summary>
    public static bool Runs(InstallPlatformType installer, InstallPlatformType asked) => asked == InstallPlatformType.Unknown || (installer & asked) != 0;

    /// <summary>The client settings, with the catalog's relative addresses resolved against the service's own address.</summary>
    public ClientSettings ClientSettingsFor(Uri serviceBase)
    {
        var settings = _file.ClientSettings;
        return new ClientSettings
        {
            HomePageUrl = new Uri(serviceBase, settings.HomePageUrl).AbsoluteUri,
            AdminApiUrl = new Uri(serviceBase, settings.AdminApiUrl).AbsoluteUri,
            LoginPageUrl = new Uri(serviceBase, settings.LoginPageUrl).AbsoluteUri,
            LoginRedirectUrl = new Uri(serviceBase, settings.LoginRedirectUrl).AbsoluteUri,
            AppNameCleanList = settings.AppNameCleanList,
            AppNameExcludeList = settings.AppNameExcludeList,
            AppNameExcludeIfNumberAfterList = settings.AppNameExcludeIfNumberAfterList,
            AppNameSkipLocationList = settings.AppNameSkipLocationList,
            MainExecValueNames = settings.MainExecValueNames,
        };
    }

    public SWClientSettingsResponse Settings(Uri serviceBase) => new()
    {
        ClientSettings = ClientSettingsFor(serviceBase),
        Categories = _file.Categories,
        LicenseTypes = _file.LicenseTypes,
    };

    /// <summary>Everything the client caches: the installers runnable on the given platforms, categories, licence types and settings.</summary>
    public SWCacheContainer Cache(InstallPlatformType platforms, Uri serviceBase) => new()
    {
        ClientSettings = ClientSettingsFor(serviceBase),
        Categories = _file.Categories,
        LicenseTypes = _file.LicenseTypes,
        SoftwareInstalls = Offered.Where(package => Runs(package.Installer.Platforms, platforms))
            .OrderBy(package => package.Installer.AppDisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(package => (SWInstaller)package.Installer)
            .ToList(),
    };

    /// <summary>
    /// One page of catalog rows for the search: text in the app or display name (and the description
    /// when asked), the categories given unless all are searched with text of the page's search length,
    /// the licence type unless none is given, the install type (1 installed, 2 portable) and the
    /// runnable platforms.
    /// </summary>
    public BrowseAppsResponse Search(BrowseAppsRequest request)
    {
        var text = request.SearchText?.Trim() ?? string.Empty;
        bool Contains(string? value) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
        var categories = request.CategoryIds ?? [];
        var byCategory = categories.Count > 0 && (!request.SearchAllCategories || text.Length < CategorySearchLength);

        var found = Offered.Where(package =>
        {
            var installer = package.Installer;
            return (text.Length == 0 || installer.AppNames.Any(Contains) || Contains(installer.AppDisplayName)
                    || (request.SearchDescriptions && (Contains(installer.Description) || Contains(installer.ShortDescription))))
                && (!byCategory || categories.Contains(installer.SoftwareCategoryId))
                && (request.LicenseType is LicenseTypeEnum.Undefined or LicenseTypeEnum.All || installer.LicenseTypeId == request.LicenseType)
                && (request.InstallType <= 0 || installer.IsPortable == (request.InstallType == 2))
                && Runs(installer.Platforms, request.RunnablePlatforms);
        });
        var rows = Rows(found, request.NativeHostPlatform, request.PreferredLanguage);
        return new BrowseAppsResponse(request.PageIndex, BrowsePageSize,
            rows.Count > (request.PageIndex + 1) * BrowsePageSize,
            rows.Skip(request.PageIndex * BrowsePageSize).Take(BrowsePageSize).ToList());
    }

    /// <summary>The catalog rows of the apps named in the request (app names compared case-insensitively).</summary>
    public BrowseImportCandidatesResponse ImportCandidates(BrowseImportCandidatesRequest request)
    {
        var names = new HashSet<string>(request.AppNames ?? [], StringComparer.OrdinalIgnoreCase);
        var found = Offered.Where(package => package.Installer.AppNames.Any(names.Contains) && Runs(package.Installer.Platforms, request.RunnablePlatforms));
        return new BrowseImportCandidatesResponse(Rows(found, request.NativeHostPlatform, request.PreferredLanguage));
    }

    /// <summary>
    /// The installer an installed (or portable) app updates from: same app name (case-insensitive),
    /// same portable flag, a shared platform when the app names one, no beta unless betas are
    /// included; the newest version first, then the app's own platform and language.
    /// </summary>
    public CatalogPackage? Match(AppSoftwareRequest app, bool isPortable, bool includeBetas) =>
        Offered.Where(package => package.Installer.AppNames.Contains(app.AppName, StringComparer.OrdinalIgnoreCase)
                && package.Installer.IsPortable == isPortable
                && (includeBetas || !package.Installer.IsBeta)
                && Runs(package.Installer.Platforms, app.Platform))
            .OrderByDescending(package => FullVersion(package.Installer.AppDisplayVersion))
            .ThenByDescending(package => package.Installer.Platforms == app.Platform)
            .ThenByDescending(package => package.Installer.LCID == app.Lcid)
            .FirstOrDefault();

    /// <summary>
    /// Whether the catalog version is newer than the installed one (both the dotted version in the
    /// text), and which part first differs. An installed version that can't be read is no update.
    /// </summary>
    public static (bool IsUpdate, UpdateKind Kind) Verdict(string catalogVersion, string? installedVersion)
    {
        var catalog = FullVersion(catalogVersion);
        var installed = FullVersion(installedVersion);
        if (catalog is null || installed is null || catalog <= installed)
            return (false, UpdateKind.Unknown);

        var kind = catalog.Major != installed.Major ? UpdateKind.Major
            : catalog.Minor != installed.Minor ? UpdateKind.Minor
            : catalog.Build != installed.Build ? UpdateKind.Patch
            : UpdateKind.PackageRevision;
        return (true, kind);
    }

    public static AppUpdateResponse UpdateResponse(CatalogPackage package, (bool IsUpdate, UpdateKind Kind) verdict)
    {
        var installer = package.Installer;
        return new AppUpdateResponse(installer.PackageUid, verdict.IsUpdate, installer.AppName!, installer.Publisher!, installer.AppDisplayName!,
            installer.AppDisplayVersion, installer.Platforms, installer.PackageType, installer.DisplayPackageType, installer.LCID, installer.IsBeta,
            installer.UseExecutableVersion, installer.ExecPath!, installer.VersionFilePath!, installer.DownloadSize, installer.AppLogoUrl!,
            installer.Description!, installer.ShortDescription!, installer.DescriptionUrl!, installer.InstallOptions, (int)installer.InstallerType,
            installer.IsWebInstaller, installer.UseAppIconUrl, installer.HasError, installer.ErrorMessage, installer.PackageLastUpdateCheck,
            installer.PackageLastModified,
            installer.RelatedInstalledApps.Select(related => new FENDANIA.Models.Shared.V1.SWRelatedApp(related.AppName!, related.Publisher)).ToList(),
            installer.PackageFamilyName, verdict.Kind, installer.IsSuperseded, installer.InstallScope);
    }

    /// <summary>The dotted version in the text with all four parts (missing ones 0), or null.</summary>
    public static Version? FullVersion(string? text) => text.ToVersion(getFullVersion: true);

    /// <summary>
    /// The installers grouped into rows (one per display name, version, package type, beta flag and
    /// scope), each with its choices and the one preferred for the client's platform and language,
    /// in the order the client sorts them: name, newest version, platform, beta first, portable last.
    /// </summary>
    private static List<BrowseAppDto> Rows(IEnumerable<CatalogPackage> packages, InstallPlatformType nativeHost, int language) =>
        packages
            .GroupBy(package => new BrowseAppKeyDto(package.Installer.AppDisplayName ?? string.Empty, package.Installer.AppDisplayVersion,
                package.Installer.DisplayPackageType, package.Installer.IsBeta, package.Installer.InstallScope))
            .Select(group =>
            {
                var choices = group.OrderByDescending(package => package.Installer.Platforms).ThenBy(package => package.Installer.LCID)
                    .Select(Choice).ToList();
                var preferred = choices.Select((choice, index) => (Index: index,
                        Score: (choice.Platforms == nativeHost ? 4 : Runs(choice.Platforms, nativeHost) ? 2 : 0)
                            + (choice.LCID == language ? 1 : 0)))
                    .MaxBy(item => item.Score).Index;
                var sortKey = new BrowseSortKeyDto(1, Encoding.UTF8.GetBytes(group.Key.AppDisplayName.ToUpperInvariant()),
                    choices.Select(choice => choice.PackageUid.ToByteArray(bigEndian: true)).Min(ByteOrder)!);
                return new BrowseAppDto(group.Key, sortKey, choices, preferred);
            })
            .OrderBy(row => row.SortKey.NameWeight, ByteOrder)
            .ThenByDescending(row => row.Choices[row.PreferredChoiceIndex].DisplayVersionWeight, ByteOrder)
            .ThenByDescending(row => row.Choices[row.PreferredChoiceIndex].Platforms)
            .ThenByDescending(row => row.Key.IsBeta)
            .ThenBy(row => row.Key.DisplayPackageType == DisplayPackageType.Portable)
            .ThenBy(row => row.SortKey.SourceTieKey, ByteOrder)
            .ToList();

    private static BrowseInstallerDto Choice(CatalogPackage package)
    {
        var installer = package.Installer;
        return new BrowseInstallerDto(installer.PackageUid, installer.AppName!, installer.Publisher!, installer.Platforms, installer.LCID,
            installer.DisplayLCID, installer.PackageType, installer.PackageFamilyName!, installer.VersionSeparation, installer.LicenseTypeId,
            installer.DownloadSize, installer.InstallerFile!, installer.ExecPath!, installer.PackageLastModified, installer.AppLogoUrl!,
            installer.InstallerType, installer.InstallOptions, HashValue: null!, package.ContentHash, NoArtifactHash,
            PrivilegeRequirement.InstallerManaged, installer.InstallScope, RequestedExecutionLevel.Inconclusive, InspectionSchemaVersion: 0,
            InspectionEvidence: [], installer.IsWebInstaller, installer.HasError, installer.ErrorMessage!, VersionWeight(installer.AppDisplayVersion));
    }

    /// <summary>The stand-in inspects no package, so there is no artifact hash.</summary>
    public static ArtifactHash NoArtifactHash { get; } = new("NONE", string.Empty);

    /// <summary>The four version parts as big-endian 32-bit numbers, so a byte comparison orders versions; empty when there is no version.</summary>
    private static byte[] VersionWeight(string? text)
    {
        if (FullVersion(text) is not { } version)
            return [];

        var weight = new byte[16];
        int[] parts = [version.Major, version.Minor, version.Build, version.Revision];
        for (var index = 0; index < parts.Length; index++)
            BinaryPrimitives.WriteInt32BigEndian(weight.AsSpan(index * 4), parts[index]);
        return weight;
    }
}
