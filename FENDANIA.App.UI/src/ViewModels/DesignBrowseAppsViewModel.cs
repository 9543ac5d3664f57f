/*
 * Serves fixed sample data for the browse-apps view. The constructor builds two package rows from
 * in-memory installers, then loads them through the base class's SetApps and filter steps. The
 * query, paging, install, export and refresh hooks are overridden to do nothing, return completed
 * tasks or report a settled finished state. The base class receives null! for its first four
 * dependencies, and only the operation runner and status presenter are real.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FENDANIA.App.UI.Messaging;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.UI.ViewModels;

public class DesignBrowseAppsViewModel : SWAppsViewModelBase<SWPackageViewModel>, IBrowseAppsViewModel
{
	public BrowseAppsViewSettings ViewSettings { get; } = new();

	/// <summary>
	/// Fixed text for the selected-updates size; nothing in this class recomputes it.
	/// </summary>
	public string CheckedUpdatesSize { get; } = "2";

	/// <summary>
	/// These commands wrap empty actions, so bindings resolve but running a command has no effect.
	/// </summary>
	public RelayCommand SearchCommand { get; } = new(() => { });
	public RelayCommand RetryQueryCommand { get; } = new(() => { });
	public RelayCommand LoadEarlierResultsCommand { get; } = new(() => { });
	
	public DesignBrowseAppsViewModel(FENDANIA.App.UI.Operations.IForegroundOperationRunner foregroundOperationRunner, FENDANIA.App.UI.Presentation.IStatusPresenter? statusPresenter = null)
		: base(null!, null!, null!, null!, foregroundOperationRunner, statusPresenter)
	{
		// Two installers with different names, publishers and descriptions give the list two
		// distinct rows. Both share one logo URL.
		var installer = new SWInstaller() { AppDisplayName = "AppDisplayname", Publisher = "Publisher", AppLogoUrl = "http://www.vg.no/logo.png", Description = "Some description" };
		var installer2 = new SWInstaller() { AppDisplayName = "Another App Name", Publisher = "Publisher2", AppLogoUrl = "http://www.vg.no/logo.png", Description = "Another description" };
		
		// The first row's install list wraps the first installer. The second row builds its list
		// inline from the second installer.
		List<SWPackageInstallModel> lstInstall = [new (installer)];
		
		// The rows use different preferred platforms (x86 and x64) with the same locale id 1033.
		List<SWPackageViewModel> lstTest =
		[
			new(Settings, InstallPlatformType.x86, 1033)
			{
				AppDisplayName = installer.AppDisplayName,
				Publisher = installer.Publisher,
				AppLogoUrl = installer.AppLogoUrl,
				Description = installer.Description,
				PackageInstalls = lstInstall
			},
			new(Settings, InstallPlatformType.x64, 1033)
			{
				AppDisplayName = installer2.AppDisplayName,
				Publisher = installer2.Publisher,
				AppLogoUrl = installer2.AppLogoUrl,
				Description = installer2.Description,
				PackageInstalls = [new(installer2)]
			}
		];
			
		// SetApps runs before FilterApps so the filter has rows to work on. Sorting follows the
		// settings' auto-sort flag, and the viewport disposition is Preserve.
		SetApps(lstTest, Settings.AutoSortAppsByUpdates, false, AppsViewportDisposition.Preserve);
		// The search text is reset to empty before FilterApps runs.
		SearchText = string.Empty;
		FilterApps();
	}
	
	public override string CheckedDownloadFileSize { get; }
		
	public List<SWCategoryModel> Categories { get; set; } = [];
	/// <summary>
	/// DefaultValueAttribute is only metadata for designers and serializers and doesn't assign the
	/// value, so the property starts as false.
	/// </summary>
	[System.ComponentModel.DefaultValueAttribute(true)]
	public bool IsImportPopupOpen { get; set; }
		
	public int SelectedCategoryFilter { get; set; }
	public int SelectedInstallTypeFilter { get; set; }
	public List<SWLicenseType> LicenseTypes { get; set; }

	public LicenseTypeEnum SelectedLicenseTypeId { get; set; }
	/// <summary>
	/// Completes at once without loading anything, so Categories keeps its empty initial list.
	/// </summary>
	public async Task GetServerCategories(CancellationToken ct)
	{
		// to avoid compiler error CS1998
		await Task.CompletedTask;
	}

	public RelayCommand CategoryToggleCheckedCommand { get; }
	public RelayCommand<SWCategoryModel> CategorySelectCommand { get; }
		
	public SWCategoryModel? SelectedCategory { get; set; }

	public RelayCommand ClearCategoriesCommand { get; }
	public RelayCommand CheckAllCategoriesCommand { get; }
		
	public RelayCommand ImportAppsListCommand { get; }
	public RelayCommand RefreshAppsCommand { get; }

	/// <summary>
	/// These constant values describe a finished query with every result loaded, no pending edits
	/// and no failures. The view therefore stays in the Results state.
	/// </summary>
	public bool CanEditQuery => true;
	public bool HasPendingEdits => false;
	public bool IsSearchTextTooShort => false;
	public BrowseResultState ResultState => BrowseResultState.Results;
	public bool IsReplacingResults => false;
	public bool HasQueryFailed => false;
	public bool IsLoadingMore => false;
	public bool HasLoadMoreFailed => false;
	public bool IsEndOfResults => true;
	/// <summary>
	/// Both counts are read live from the collections that SetApps and row checking fill.
	/// </summary>
	public int LoadedResultCount => Apps.Count;
	public int SelectedCount => CheckedApps.Count;

	/// <summary>
	/// Does nothing; because IsEndOfResults is fixed at true, no further batch exists.
	/// </summary>
	public void RequestNextBatch()
	{
	}

	/// <summary>
	/// Rebuilt on every read from the current checked count and CheckedDownloadFileSize.
	/// </summary>
	public override string ToolbarUpdatesText => $"Selected: {CheckedApps.Count}, Download Size: {CheckedDownloadFileSize}";

	protected override void GetViewSettings()
	{
	}

	public override void OnRefreshingChanged()
	{
	}

	protected override void OnCheckedAppsChange()
	{
	}

	/// <summary>
	/// Returns an already completed task so awaiting callers continue immediately.
	/// </summary>
	protected override Task RefreshView(CancellationToken ct)
	{
		return Task.CompletedTask;
	}

	public override void UpdateToolButtonsCanExecute()
	{
	}

	protected override Task ApplyUpdatesAsync(bool silent, CancellationToken ct, bool autoApplyAllUpdates = false)
	{
		return Task.CompletedTask;
	}

	protected override Task ApplySingleUpdateAsync(SWPackageViewModel item, bool silent, CancellationToken ct)
	{
		return Task.CompletedTask;
	}
	/// <summary>
	/// Reports success without installing anything.
	/// </summary>
	protected override Task<bool> InstallAsync(SWPackageViewModel app, bool silent, CancellationToken ct)
	{
		return Task.FromResult(true);
	}
	protected override void ExportListToCsv(IEnumerable<SWPackageViewModel> list, string fileName, bool append)
	{
	}

	protected override void ExportListToExcel(IEnumerable<SWPackageViewModel> list, string fileName)
	{
	}

	/// <summary>
	/// Returns a new list in the input order, and byStatus has no effect.
	/// </summary>
	public override List<SWPackageViewModel> GetOrderApps(IEnumerable<SWPackageViewModel> list, bool byStatus) => [.. list];

	/// <summary>
	/// Accepts every non-null item, so filtering hides no row.
	/// </summary>
	protected override Predicate<object> GetFilterAppView()
	{
		return (item) => item != null;
	}
}
