/*
 * Observable view model for one app: it holds display metadata, the app's enabled installers and a
 * current selection of installer, language and platform kept consistent with each other. Assigning
 * PackageInstalls filters the list and calls InitInstall, which uses Choose to pick a preferred
 * installer; the SelectedLCID and SelectedPlatformType setters also go through Choose. Every
 * selection ends in ApplySelection, which checks the installer against the list and
 * ArchitecturePolicy, reuses or builds its PackageExecutionContext, then raises change
 * notifications. The available platform and language lists are recomputed from the installers on
 * each read.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Windows;
using ZalnoRia.Core.WPF;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

public class SWPackageModel : ObservableRecipient
{
    /// <summary>
    /// Fallback preferences from the constructor. The platform is used only while no installer is
    /// selected, and the LCID ranks candidates in Choose ahead of 1033.
    /// </summary>
    readonly InstallPlatformType _preferredPlatform;
    readonly int _preferredLcid;
    /// <summary>
    /// Cache of items by platform mask, so repeated reads of AvailablePlatforms return the same
    /// item object for a given mask.
    /// </summary>
    readonly Dictionary<InstallPlatformType, TextValueItem<InstallPlatformType>> _platformItems = [];

    public PackageArchitecturePolicy ArchitecturePolicy { get; }

    public SWPackageModel(
        InstallPlatformType preferredPlatform,
        int preferredLcid,
        ArchitectureCapabilities? capabilities = null)
    {
        _preferredPlatform = preferredPlatform;
        _preferredLcid = preferredLcid;
        // With no capabilities given, the current Windows snapshot is used. The policy decides
        // which platform masks are runnable (Resolve) and in what order they appear.
        ArchitecturePolicy = new(
            capabilities ?? WindowsArchitectureCapabilities.Current.Snapshot);
        SWStatus = new();
    }

    private string _appName = null!;
    public string AppName
    {
        get => _appName;
        set => SetProperty(ref _appName, value);
    }
    private string _appDisplayName = null!;
    public string AppDisplayName
    {
        get => _appDisplayName;
        set => SetProperty(ref _appDisplayName, value);
    }
    private string _publisher = null!;
    public string Publisher
    {
        get => _publisher;
        set => SetProperty(ref _publisher, value);
    }
    private string _appLogoUrl = null!;
    public string AppLogoUrl
    {
        get => _appLogoUrl;
        set => SetProperty(ref _appLogoUrl, value);
    }

    private int _softwareCategoryId;
    public int SoftwareCategoryId
    {
        get => _softwareCategoryId;
        set => SetProperty(ref _softwareCategoryId, value);
    }
    private string _categoryName = null!;
    public string CategoryName
    {
        get => _categoryName;
        set => SetProperty(ref _categoryName, value);
    }
    private LicenseTypeEnum _licenseType;
    public LicenseTypeEnum LicenseType
    {
        get => _licenseType;
        set => SetProperty(ref _licenseType, value);
    }
    private string _licenseName = null!;
    public string LicenseName
    {
        get => _licenseName;
        set => SetProperty(ref _licenseName, value);
    }

    private string _shortDescription = null!;
    public string ShortDescription
    {
        get => _shortDescription;
        set => SetProperty(ref _shortDescription, value);
    }
    private string _description = null!;
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    private string _descriptionUrl = null!;
    public string DescriptionUrl
    {
        get => _descriptionUrl;
        set
        {
            SetProperty(ref _descriptionUrl, value);
            OnPropertyChanged(nameof(HasDescription));
        }
    }
    /// <summary>
    /// Computed from Description on each read; its change notification is raised by the
    /// DescriptionUrl setter.
    /// </summary>
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    /// <summary>
    /// Installers are filtered to the selected language (LCID 0 means all) and ordered by the
    /// policy. Only then are they reduced with Distinct, which keeps first occurrences, so the list
    /// follows the policy's order.
    /// </summary>
    public List<TextValueItem<InstallPlatformType>> AvailablePlatforms =>
        [.. ArchitecturePolicy.Order(_packageInstalls
            .Where(x => _selectedLCID == 0 || x.DisplayLCID == _selectedLCID)
            .Select(x => x.SoftwareInstaller))
            .Select(x => x.Platforms)
            .Distinct()
            .Select(PlatformItem)];

    TextValueItem<InstallPlatformType> PlatformItem(InstallPlatformType mask)
    {
        if (!_platformItems.TryGetValue(mask, out var item))
        {
            item = new(
                PackageArchitecturePolicy.GetPackageName(mask),
                mask);
            _platformItems[mask] = item;
        }
        return item;
    }
    public Visibility PlatformTypesVisible => AvailablePlatforms.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SinglePlatformTypeVisible => AvailablePlatforms.Count <= 1 ? Visibility.Visible : Visibility.Collapsed;
    private InstallPlatformType _selectedPlatformType;
    public InstallPlatformType SelectedPlatformType
    {
        get => _selectedPlatformType;
        set
        {
            // Returns early only when the value is unchanged and an installer is already selected.
            // Before the first selection, even the current value runs a full selection.
            if (value == _selectedPlatformType && _selectedInstall is not null) return;
            // AvailablePlatforms is limited to the current language, so a platform offered only
            // under another language is rejected here.
            if (!AvailablePlatforms.Any(item => item.Value == value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    "The selected package architecture is not available.");
            }
            // If Choose returns null, ApplySelection's Contains check fails and throws
            // ArgumentException.
            SetSelectedInstall(Choose(_selectedLCID, value)!);
        }
    }
    public string SelectedPlatformTypeText => PackageArchitecturePolicy.GetPackageName(_selectedPlatformType);
    /// <summary>
    /// Recomputed on each read: installers of the selected platform (0 means any), ordered by
    /// language name and then LCID, with LCID 0 dropped and duplicates removed.
    /// </summary>
    public ObservableCollection<int> AvailableLanguages => _packageInstalls
        .Where(x => _selectedPlatformType == 0 || x.Platforms == _selectedPlatformType)
        .OrderBy(x => x.LanguageName).ThenBy(x => x.DisplayLCID)
        .Select(x => x.DisplayLCID).Where(x => x != 0).Distinct().ToObservableCollection();
    /// <summary>
    /// Builds a new CultureInfo for each LCID; an LCID the runtime doesn't support throws
    /// CultureNotFoundException.
    /// </summary>
    public ObservableCollection<CultureInfo> AvailableLanguageCultures => AvailableLanguages.Select(x => new CultureInfo(x)).ToObservableCollection();
    private int _selectedLCID;
    public int SelectedLCID
    {
        get => _selectedLCID;
        set
        {
            if (value == _selectedLCID && _selectedInstall is not null) return;
            // Unlike the platform setter, this doesn't validate. Choose ignores an LCID that no
            // installer has, and a null result leaves the selection as it was.
            var selectedInstall = Choose(value, _selectedPlatformType);
            if (selectedInstall is not null) SetSelectedInstall(selectedInstall);
        }
    }
    public string? SelectedLanguageName => SelectedInstall?.LanguageName;
    public Visibility MultipleLanguagesVisible => AvailableLanguages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SingleLanguagesVisible => AvailableLanguages.Count <= 1 ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore]
    public SWStatusModel SWStatus { get; set; } = null!;

    private List<SWPackageInstallModel> _packageInstalls = [];
    public List<SWPackageInstallModel> PackageInstalls
    {
        get => _packageInstalls;
        set
        {
            // Only Enabled installers are kept, in a new list, and InitInstall then reselects from
            // that list.
            List<SWPackageInstallModel> newInstallers = [.. value.Where(x => x.Status == SWInstallerStatusEnum.Enabled)];
            SetProperty(ref _packageInstalls, newInstallers);
            InitInstall();
        }
    }
    private SWPackageInstallModel? _selectedInstall;
    public SWPackageInstallModel? SelectedInstall => _selectedInstall;

    /// <summary>
    /// Immutable execution identity for <see cref="SelectedInstall"/>.
    /// </summary>
    [JsonIgnore]
    public PackageExecutionContext? ExecutionContext { get; private set; }

    public void InitInstall()
    {
        // A null language keeps the current LCID filter. The platform falls back to the preferred
        // one only when nothing is selected; otherwise the current platform is kept.
        SWPackageInstallModel? selection = Choose(
            language: null,
            platform: _selectedInstall is null ? _preferredPlatform : _selectedPlatformType);
        if (selection is not null) ApplySelection(selection, true);
        else
        {
            // When Choose finds nothing, the whole selection is cleared and both choice lists are
            // renotified.
            _selectedInstall = null;
            ExecutionContext = null;
            _selectedPlatformType = InstallPlatformType.Unknown;
            _selectedLCID = 0;
            NotifySelectionChanged(true, true);
        }
    }

    private SWPackageInstallModel? Choose(int? language, InstallPlatformType platform)
    {
        // Filters by the requested language, else by the currently selected LCID. A language
        // that matches none of the installers is ignored rather than leaving an empty list.
        var candidates = _packageInstalls
            .Where(x => _selectedLCID == 0 || x.DisplayLCID == _selectedLCID)
            .ToList();
        // Fallback for when the current LCID matches no installer, such as after the list has been
        // replaced.
        if (candidates.Count == 0) candidates = [.. _packageInstalls];
        // Example: with installers 1031/x64, 1033/x64 and 1033/x86, language 1031 leaves one
        // candidate. Language 1049 matches none, so the earlier candidate set stays.
        if (language is { } lcid && _packageInstalls.Any(x => x.DisplayLCID == lcid))
        {
            candidates = _packageInstalls
                .Where(x => x.DisplayLCID == lcid)
                .ToList();
        }
        // Reached only when _packageInstalls is empty.
        if (candidates.Count == 0) return null;
        // Ranks by the preferred LCID, then 1033, and by the given platform, under the same
        // ArchitecturePolicy.
        return candidates.GetPreferredSWPackageInstalls(
            new InstallOrder<int>(_preferredLcid, 1033),
            new(platform),
            ArchitecturePolicy);
    }

    /// <summary>Explicit UI selection, independent from the preferred installer.</summary>
    public void SetSelectedInstall(SWPackageInstallModel selectedInstall) =>
        ApplySelection(selectedInstall, false);

    void ApplySelection(SWPackageInstallModel selectedInstall, bool choicesChanged)
    {
        // Guards both entry points: the installer must belong to the current list, and its
        // platform must resolve under this machine's policy.
        if (!_packageInstalls.Contains(selectedInstall) ||
            ArchitecturePolicy.Resolve(selectedInstall.Platforms) is null)
        {
            throw new ArgumentException(
                "The selected package is not a runnable choice for this app.",
                nameof(selectedInstall));
        }

        // Reuse the same object while a choice remains selected.
        var context = ReferenceEquals(ExecutionContext?.Package, selectedInstall.SoftwareInstaller)
            ? ExecutionContext!
            : new(selectedInstall.SoftwareInstaller, ArchitecturePolicy);
        // Validation runs before any field is assigned, so if it throws, the previous selection
        // and context stay in place.
        context.ValidateCurrent();

        // AvailablePlatforms is filtered by LCID, so a language change renotifies the platform
        // list. The language list is renotified only when choicesChanged is set.
        bool languageChanged = _selectedInstall is null ||
            _selectedLCID != selectedInstall.DisplayLCID;
        _selectedInstall = selectedInstall;
        ExecutionContext = context;
        _selectedLCID = selectedInstall.DisplayLCID;
        _selectedPlatformType = selectedInstall.Platforms;
        NotifySelectionChanged(choicesChanged || languageChanged, choicesChanged);
    }

    /// <summary>
    /// Choice lists are raised only on request; the selected-value properties are raised on every
    /// call.
    /// </summary>
    void NotifySelectionChanged(bool platformChoicesChanged, bool languageChoicesChanged)
    {
        if (languageChoicesChanged)
        {
            OnPropertyChanged(nameof(AvailableLanguages));
            OnPropertyChanged(nameof(AvailableLanguageCultures));
            OnPropertyChanged(nameof(MultipleLanguagesVisible));
            OnPropertyChanged(nameof(SingleLanguagesVisible));
        }
        if (platformChoicesChanged)
        {
            OnPropertyChanged(nameof(AvailablePlatforms));
            OnPropertyChanged(nameof(PlatformTypesVisible));
            OnPropertyChanged(nameof(SinglePlatformTypeVisible));
        }
        OnPropertyChanged(nameof(SelectedInstall));
        OnPropertyChanged(nameof(ExecutionContext));
        OnPropertyChanged(nameof(SelectedLCID));
        OnPropertyChanged(nameof(SelectedPlatformType));
        OnPropertyChanged(nameof(SelectedPlatformTypeText));
        OnPropertyChanged(nameof(SelectedLanguageName));
    }
}
