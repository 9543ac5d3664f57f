using ZalnoRia.Core.Common.IO;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using ZalnoRia.Core.WPF.Localization;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// A synthetic row that stands for earlier results that have not been displayed yet.
/// </summary>
public sealed class BrowseEarlierResultsRow : SWPackageViewModel
{
    private bool _isLoading;
    private bool _hasFailed;

    /// <summary>Initialises a non-activating synthetic row.</summary>
    public BrowseEarlierResultsRow(SettingsModel settings, ArchitectureCapabilities capabilities)
        : base(
            settings,
            PackageArchitecturePolicy.ToPlatform(capabilities.Host),
            preferredLcid: 0,
            capabilities)
    {
    }

    /// <summary>Indicates that the exact prior page is being fetched.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        // SetProperty raises change notification only when the value differs, so repeated sets
        // cause no extra UI updates.
        set
        {
            if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(Text));
        }
    }

    /// <summary>Indicates that retrieval of the exact prior page failed.</summary>
    public bool HasFailed
    {
        get => _hasFailed;
        set
        {
            if (SetProperty(ref _hasFailed, value)) OnPropertyChanged(nameof(Text));
        }
    }

    /// <summary>The row's text from the language file: earlier results, loading, or failed.</summary>
    public string Text => HasFailed ? Loc.Get("BrowseApps.EarlierResultsFailed")
        : IsLoading ? Loc.Get("BrowseApps.EarlierResultsLoading")
        : Loc.Get("BrowseApps.EarlierResults");
}
