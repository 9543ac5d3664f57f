/*
 * Supplies the online apps view with two fixed sample packages so it can be shown without live
 * services. The constructor builds two installers and wraps each in a package view model holding a
 * single install entry. It then hands that list to SetApps and runs FilterApps with an empty
 * search. The async overrides finish at once with fixed results. The filter predicate accepts any
 * non-null item, and ordering keeps the input order, so the sample list arrives as built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels
{
  public class DesignOnlineAppsViewModel : SWAppsViewModelBase<SWPackageViewModel>, IOnlineAppsViewModel
  {
    public OnlineAppsViewSettings ViewSettings { get; } = new();
    public List<SWCategoryModel> Categories { get; set; } = [];

    #region Download and Update

    /// <summary>
    /// A fixed text, not computed from the checked apps.
    /// </summary>
    public string CheckedUpdatesSize => "2";


    #endregion Download and Update

    /// <summary>
    /// The base receives null for all three arguments, so the sample setup below relies only on
    /// members the base provides, such as Settings.
    /// </summary>
    public DesignOnlineAppsViewModel() : base(null, null, null)
    {
      var app1 = new SWInstaller
      {
        AppDisplayName = "AppDisplayname",
        DisplayPublisher = "Publisher",
        AppLogoUrl = "http://www.vg.no/logo.png",
        Description = "Some description",
      };
      var app2 = new SWInstaller
      {
        AppDisplayName = "Another App Name",
        DisplayPublisher = "Publisher2",
        AppLogoUrl = "http://www.vg.no/logo.png",
        Description = "Another description",
      };


      var installs1 = new List<SWPackageInstallModel>()
      {
        new(app1)
      };

      var installs2 = new List<SWPackageInstallModel>()
      {
        new(app2)
      };

      // Each package copies its display fields from its installer. The X64 and X86 platforms give
      // the two rows different platform values.
      var apps = new List<SWPackageViewModel>
      {
        new(Settings, InstallPlatformType.X64)
        {
          AppDisplayName = app1.AppDisplayName,
          DisplayPublisher = app1.Publisher,
          AppLogoUrl = app1.AppLogoUrl,
          Description = app1.Description,
          PackageInstalls = installs1,
        },
        new(Settings, InstallPlatformType.X86)
        {
          AppDisplayName = app2.AppDisplayName,
          DisplayPublisher = app2.Publisher,
          AppLogoUrl = app2.AppLogoUrl,
          Description = app2.Description,
          PackageInstalls = installs2
        }
      };
      // Sorting follows the user's setting, and the third argument is passed as false. SearchText
      // is cleared before FilterApps so that filtering starts with no search term.
      SetApps(apps, Settings.AutoSortAppsByUpdates, false);
      SearchText = string.Empty;
      FilterApps();
    }



    /// <summary>
    /// The attribute is metadata only and does not set the property, which still starts false.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool IsImportPopupOpen { get; set; }

    public int SelectedCategoryFilter { get; set; }

    public int SelectedInstallTypeFilter { get; set; }

    public List<SWLicenseType> LicenseTypes { get; set; }

    public LicenseTypeEnum SelectedLicenseTypeId { get; set; }

    public bool IsRefreshCategory { get; set; }

    public async Task GetServerCategories(CancellationToken ct)
    {
      await Task.CompletedTask;
    }

    public RelayCommand CategoryToggleCheckedCommand { get; }

    public RelayCommand<SWCategoryModel> CategorySelectCommand { get; }

    public SWCategoryModel SelectedCategory
    {
      get;
      set;
    }

    public RelayCommand ClearCategoriesCommand { get; }

    public RelayCommand CheckAllCategoriesCommand { get; }

    public RelayCommand ImportAppsListCommand { get; }

    public RelayCommand RefreshAppsCommand { get; }
    protected override string SystemRestoreDescription { get; }

    public int SelectedIsInstalledFilter { get; set; }

    /// <summary>
    /// Rebuilt on every read. For example, two checked apps give "Selected: 2, Download Size: "
    /// because CheckedDownloadFileSize is not assigned in this class.
    /// </summary>
    public override string ToolbarUpdatesText => $"Selected: {CheckedApps.Count}, Download Size: {CheckedDownloadFileSize}";
    public override string CheckedDownloadFileSize { get; }

    protected override void GetViewSettings()
    {

    }
    #region Functions

    /// <summary>
    /// Reports zero updates applied and touches no app.
    /// </summary>
    protected override async Task<int> ApplyUpdatesAsync(CancellationToken ct, bool silent, bool autoApplyAllUpdates = false)
    {
      return await Task.FromResult(0);
    }

    protected override async Task ApplySingleUpdateAsync(CancellationToken ct, SWPackageViewModel item, bool silent)
    {
      await Task.CompletedTask;
    }


    /// <summary>
    /// Reports success for any app and performs no install.
    /// </summary>
    protected override async Task<bool> InstallAsync(SWPackageViewModel app, bool silent, CancellationToken ct)
    {
      return await Task.FromResult(true);
    }

    protected override void ExportListToCsv(IEnumerable<SWPackageViewModel> list, string fileName, bool append)
    {

    }

    protected override void ExportListToExcel(IEnumerable<SWPackageViewModel> list, string fileName)
    {

    }

    /// <summary>
    /// Returns a new list in the input order. byStatus has no effect here.
    /// </summary>
    public override List<SWPackageViewModel> GetOrderApps(IEnumerable<SWPackageViewModel> list, bool byStatus)
    {
      return [.. list];
    }

    /// <summary>
    /// Any non-null item passes, and only null is rejected.
    /// </summary>
    protected override Predicate<object> GetFilterAppView()
      => (item) => item != null;
    #endregion Functions

    public override void OnRefreshingChanged()
    {

    }

    #region Events

    protected override void OnCancelling()
    {

    }

    protected override void OnCheckedAppsChange()
    {

    }

    protected override async Task RefreshView(CancellationToken ct)
    {
      await Task.CompletedTask;
    }

    #endregion

    public override void UpdateToolButtonsCanExecute()
    {

    }
  }
}
