namespace FENDANIA.Models.Shared.V1;

/// <summary>What makes two catalog rows the same app.</summary>
public sealed record BrowseAppKeyDto(
    string AppDisplayName,
    string AppDisplayVersion,
    DisplayPackageType DisplayPackageType,
    bool IsBeta,
    InstallScopeType InstallScope);

/// <summary>One catalog row: its key, sort key and installer choices, with the one preferred for this client.</summary>
public sealed record BrowseAppDto(
    BrowseAppKeyDto Key,
    BrowseSortKeyDto SortKey,
    IReadOnlyList<BrowseInstallerDto> Choices,
    int PreferredChoiceIndex);
