/*
 * Turns a package model into a list row that a host view can bind to. It holds the settings and a
 * row chrome helper, reads installer details from the selected install, and turns state changes
 * into property notifications and messenger events. Checking the row, changing the restart flag
 * and finishing an install each send a lazily created event object that carries this row and the
 * event kind. The host is attached after construction, so Host stays null until AttachHost runs.
 * For comparer use, equality combines display name and publisher (ignoring case), install count
 * and license type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media.Imaging;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FENDANIA.App.UI.Messaging;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using Microsoft.Extensions.Logging;
using static ZalnoRia.Core.WPF.MessageBoxExtensions;

namespace FENDANIA.App.UI.ViewModels;

public partial class SWPackageViewModel : SWPackageModel, IAppRowViewModel, ISWInstallerViewModel, ISWInstallerItem, IAppIconChecked, ICheckable, IBusyModel, IEqualityComparer<SWPackageViewModel>
{
	/// <summary>
	/// These settings drive the row chrome, icon visibility and the portable-apps folder, and are
	/// also returned as RowSettings and FeedbackSettings.
	/// </summary>
	private readonly SettingsModel _settings;
	private readonly AppRowChrome _chrome;
	private IAppRowHost? _host;

	public SWPackageViewModel(SettingsModel settings, InstallPlatformType preferredPlatform, int preferredLcid, ZalnoRia.Core.Common.IO.ArchitectureCapabilities? capabilities = null)
		: base(preferredPlatform, preferredLcid, capabilities)
	{
		_settings = settings;
		// The chrome helper receives OnPropertyChanged so it can raise notifications on this row.
		_chrome = new AppRowChrome(settings, OnPropertyChanged);
	}

	/// <summary>
	/// Throws on null, so this method can never reset Host back to null.
	/// </summary>
	internal void AttachHost(IAppRowHost host) => _host = host ?? throw new ArgumentNullException(nameof(host));

	#region IAppRowViewModel

	public IAppRowHost? Host => _host;

	/// <summary>
	/// Catalog install directory doesn't apply to these rows. The locale id falls back to 0 when
	/// nothing is selected.
	/// </summary>
	public string? CatalogInstallerInstallDirectory => null;

	public int CatalogInstallerLocaleId => SelectedInstall?.LCID ?? 0;

	public SettingsModel RowSettings => _settings;

	public SettingsModel FeedbackSettings => _settings;

	public bool RequiresLocalFeedbackCheck => false;

	/// <summary>
	/// Resolved from the service container on every read rather than from the attached host.
	/// GetRequiredService throws if IBrowseAppsViewModel isn't registered.
	/// </summary>
	public IAppRowHost? FeedbackHost => Ioc.Default.GetRequiredService<IBrowseAppsViewModel>();

	/// <summary>
	/// Only URL data is produced; the body part is always null.
	/// </summary>
	public (string UrlData, string? Body) CreateFeedbackData(SWInstaller installer) =>
		(installer.GetAppFeedbackData(), null);

	public bool HandlesFeedbackFailureOnRow => false;

	public ILogger? SoftwarePageLogger => null;

	#endregion

	#region Selected

	/// <summary>
	/// What installer has been selected
	/// </summary>
	public SWInstaller? SoftwareInstaller
	{
		// The setter discards its value, so this always reflects SelectedInstall's installer, or
		// null when nothing is selected.
		get => SelectedInstall?.SoftwareInstaller;
		set { }
	}

	public SWAppSubmission? Submission { get; set; }

	public bool HasSoftwareInstaller => SoftwareInstaller.HasSoftware();

	public bool HasSoftwareInstallerError => SoftwareInstaller.HasSoftware(true);

	/// <summary>
	/// Visibility follows the error variant HasSoftware(true), not HasSoftwareInstaller.
	/// </summary>
	public Visibility SoftwareVisible => HasSoftwareInstallerError.ToVisibility();

	public Visibility WebInstallerVisible => (SoftwareInstaller?.IsWebInstaller ?? false).ToVisibility();

	public Visibility BetaVisible => (SoftwareInstaller?.IsBeta ?? false).ToVisibility();

	/// <summary>
	/// The link view and the plain-text description view are never visible at the same time.
	/// </summary>
	public bool HasDescriptionUrl => !string.IsNullOrEmpty(SoftwareInstaller?.DescriptionUrl);

	public Visibility DescriptionUrlLinkVisible => HasDescriptionUrl ? Visibility.Visible : Visibility.Collapsed;

	public Visibility DescriptionUrlTextVisible => !HasDescriptionUrl ? Visibility.Visible : Visibility.Collapsed;
		
	/// <summary>
	/// Gets the language name.
	/// </summary>
	public string? LanguageName => SelectedInstall?.LanguageName;
		
	/// <summary>
	/// Gets the short description tool tip.
	/// </summary>
	public string? ShortDescriptionToolTip => ShortDescription;

	/// <summary>
	/// Visibility of the extra-details area comes from the chrome helper built from settings.
	/// </summary>
	public bool IsExtraDetailsVisible => _chrome!.IsExtraDetailsVisible;

	public Visibility ExtraDetailsVisible => _chrome!.ExtraDetailsVisible;

	public Visibility NoExtraDetailsVisible => _chrome!.NoExtraDetailsVisible;
	
	#endregion
	#region Interface

	private bool _isBusy;

	/// <summary>
	/// Sets and gets the IsBusy property.
	/// Changes to that property's value raise the PropertyChanged event. 
	/// </summary>
	public bool IsBusy
	{
		get => _isBusy;
		set
		{
			// An unchanged value returns early, so writing the same value skips the
			// WpfHelper.Invoke call.
			if (_isBusy == value) return;

			WpfHelper.Invoke(() =>
			{
				// The three derived properties are announced only when SetProperty reports an
				// actual change, which keeps them in step with IsBusy.
				if (SetProperty(ref _isBusy, value))
				{
					OnPropertyChanged(nameof(IsBusyVisible));
					OnPropertyChanged(nameof(IsBusyInvisible));
					OnPropertyChanged(nameof(IsNotBusy));
				}
			});
		}
	}
	public Visibility IsBusyVisible => IsBusy ? Visibility.Visible : Visibility.Collapsed;
	public Visibility IsBusyInvisible => IsBusy ? Visibility.Collapsed : Visibility.Visible;
	public bool IsNotBusy => !IsBusy;

	bool _isChecked;
	
	private SWPackageViewModelEvent? _checkedEvent;
	/// <summary>
	/// Created once and reused, so every Checked message carries the same event instance.
	/// </summary>
	protected SWPackageViewModelEvent CheckedEvent => _checkedEvent ??= new(this, SWPackageEvents.Checked);
	public bool IsChecked
	{
		get => _isChecked;
		set
		{
			// The message is sent even when the value didn't change, so listeners see every write.
			SetProperty(ref _isChecked, value);
			Messenger.Send(CheckedEvent);
		}
	}

	/// <summary>
	/// Falls back to AppName, then "Unknown". With nothing selected the parentheses are empty,
	/// because a null interpolates as an empty string.
	/// </summary>
	public string AppLogIdentity => $"{AppDisplayName ?? AppName ?? "Unknown"} ({SelectedInstall?.SoftwareInstaller.PackageUid})";

	public void ExpandVariables(string text)
	{
		// With no execution context this throws PackageExecutionException before anything else.
		// Validation runs before variables are expanded.
		var context = ExecutionContext ?? throw new PackageExecutionException("No package is selected for execution.");
		context.ValidateCurrent();
		context.ExpandVariables(text);
                ((ICommonViewModel?)Host)?.Logger.LogDebug("Preparing package execution. PackageUid={PackageUid}; Architecture={Architecture}.", context.PackageUid, PackageArchitecturePolicy.GetArchitectureName(context.Architecture));
		// For portable installers the extract folder is rebuilt as the portable-apps location, a
		// backslash, then the cleaned display name with illegal file-name characters replaced by
		// '_'. This step assumes an installer is selected.
		if (SoftwareInstaller!.IsPortable)
			// Get clean name, do not rely on welcome screen text box to contain right value
			SoftwareInstaller.InstallOptions.ExtractToFolder = _settings.ActualPortableAppsLocation + "\\" + SoftwareInstaller.AppDisplayName.CleanAppName().ReplaceIllegalFileNameChars('_');

	}
		
	#endregion
	#region Interface

	private void RefreshAppValuesCore()
	{
		// Only SelectedPlatformType is announced again.
		OnPropertyChanged(nameof(SelectedPlatformType));
	}

	public Task RefreshAppValuesAsync(CancellationToken cancellationToken)
	{
		// Cancellation is checked once before the synchronous work runs.
		cancellationToken.ThrowIfCancellationRequested();
		RefreshAppValuesCore();
		return Task.CompletedTask;
	}


	/// <summary>
	/// Uninstall package.
	/// </summary>
	/// <param name="cancellationToken">Canceling notification.</param>
	/// <returns>Returns the task with boolean value. True if uninstall is successful, otherwise false.</returns>
	public Task<bool> DoUninstallAsync(CancellationToken cancellationToken)
	{
		// Nothing is uninstalled; after the cancellation check the result is always true.
		cancellationToken.ThrowIfCancellationRequested();
		return Task.FromResult(true);
	}
	#endregion

	private SWPackageViewModelEvent? _restartRequiredEvent;
	protected SWPackageViewModelEvent RestartRequiredEvent => _restartRequiredEvent ??= new(this, SWPackageEvents.RestartRequired);

	private bool _restartRequired;
	public bool RestartRequired => _restartRequired;

	public void SetRestartRequired(bool value = true)
	{
		// Setting the same value again sends no message, so listeners hear only actual changes.
		if (_restartRequired == value) return;

		_restartRequired = value;

		Messenger.Send(RestartRequiredEvent);
	}

	#region Install complete

	private SWPackageViewModelEvent? _installCompletedEvent;
	protected SWPackageViewModelEvent InstallCompletedEvent => _installCompletedEvent ??= new(this, SWPackageEvents.InstallCompleted);

	/// <summary>
	/// Install completed
	/// </summary>
	/// <param name="ct"></param>
	/// <returns></returns>
	public async Task<bool> InstallCompleted(CancellationToken ct)
	{
		// The status is chosen from the restart flag before IsBusy is cleared: a pending restart
		// gives RestartRequired, otherwise Completed.
		var swStatus = RestartRequired ? SWPackageStatus.RestartRequired : SWPackageStatus.Completed;
		IsBusy = false;
		// The completion event is sent only after the status update finishes, and the method
		// always returns true.
		await this.SetInstallStatusAsync(swStatus);
		Messenger.Send(InstallCompletedEvent);
		return true;
	}

	#endregion
	
	
	/// <summary>
	/// True when any one of the four descriptive fields is null, empty or whitespace.
	/// </summary>
	public bool HasMissingData => string.IsNullOrWhiteSpace(Description) ||
	                              string.IsNullOrWhiteSpace(DescriptionUrl) ||
	                              string.IsNullOrWhiteSpace(AppLogoUrl) ||
	                              string.IsNullOrWhiteSpace(Publisher);

	public bool IsMonitoringEnabled { get; set; }

	private RelayCommand<SearchWebType>? _searchWebCommand;
	public RelayCommand<SearchWebType> SearchWebCommand => _searchWebCommand ??= new(OnSearchWeb);
	
	public void OnSearchWeb(SearchWebType searchType)
	{
		try
		{
			switch (searchType)
			{
				case SearchWebType.Google:
					SearchWeb.SearchGoogle(AppDisplayName.CleanAppName());
					break;
				case SearchWebType.ProcessLibrary:
					// Prefers the file name from the installer's executable path, then falls back
					// to the selected install's own path. If neither gives a name, no search is
					// started.
					var installFiles = SelectedInstall?.SoftwareInstaller.ExecPath?.GetFileName(false);
					if (string.IsNullOrEmpty(installFiles))
						installFiles = SelectedInstall?.ExecPath?.GetFileName(false);
					if (string.IsNullOrEmpty(installFiles))
						return;
						
					SearchWeb.SearchProcessInfo(installFiles);
					break;
				case SearchWebType.ShouldIRemoveIt:
					SearchWeb.SearchShouldIRemoveIt(AppDisplayName.CleanAppName());
					break;
			}
		} catch (Exception e)
		{
			// Any exception from launching a search is shown in an error message box instead of
			// escaping the command.
			e.ShowErrorMessageBox(true);
		}
	}
	private RelayCommand<string>? _openInternetCommand;
	/// <summary>
	/// The command can run only when its argument passes IsValidUrl(true).
	/// </summary>
	public RelayCommand<string> OpenInternetCommand => _openInternetCommand ??= new(url => url.OpenUrl(), url => url.IsValidUrl(true));

	private RelayCommand<Guid>? _openSoftwareOnlineCommand;
	public RelayCommand<Guid> OpenSoftwareOnlineCommand => _openSoftwareOnlineCommand ??= new(packageUid => this.OpenSoftwarePage(packageUid));
	
	public bool CanFeedbackApp => AppRowCommands.CanFeedback(this);

	private RelayCommand? _appFeedbackCommand;
	public RelayCommand AppFeedbackCommand => _appFeedbackCommand ??= new(async () => await AppRowCommands.OpenAppFeedbackAsync(this), () => CanFeedbackApp);

	/// <summary>
	/// CommunityToolkit RelayCommands don't re-query CanExecute by themselves; this call makes all
	/// three row commands re-evaluate it.
	/// </summary>
	public void RaiseCanExecuteCommands()
	{
		OpenInternetCommand.NotifyCanExecuteChanged();
		OpenSoftwareOnlineCommand.NotifyCanExecuteChanged();
		AppFeedbackCommand.NotifyCanExecuteChanged();
	}

	private bool _isInstalled;
	/// <summary>
	/// Sets and gets the IsInstalled property.
	/// Changes to that property's value raise the PropertyChanged event. 
	/// </summary>
	public bool IsInstalled
	{
		get => _isInstalled;
		set => SetProperty(ref _isInstalled, value);
	}

	public bool IsPortable { get; set; }
	public bool IsBeta { get; set; }
	public InstallScopeType InstallScope { get; set; } = InstallScopeType.Unknown;

	public bool? IsMsi { get; set; }
	
	
	BitmapSource? _appIcon;
	/// <summary>
	/// Loaded from the selected installer's logo URL and cached. A null result is tried again on
	/// the next read, but a loaded icon isn't replaced when the selection changes.
	/// </summary>
	public BitmapSource? AppIcon => _appIcon ??= SelectedInstall?.SoftwareInstaller.AppLogoUrl.ToImage();

	public Visibility AppIconVisible => _settings.ShowAppIcons.ToVisibility();


	public void SetIsInstalled(IEnumerable<IUpdateSWInstallerViewModel> localApps)
	{
		// Materialized once so that the emptiness check and the package match both use the same
		// items.
		var localAppsList = localApps.ToList();
		var found = localAppsList.Count != 0;

		// An empty local list only clears the status text; IsInstalled keeps its previous value.
		if (!found)
			SWStatus.StatusText = string.Empty;
		else
		{
			IsInstalled = SWInstallerViewModelExtensions.HasLocalAppPackageMatch(localAppsList, this);

			if (IsInstalled)
			{
				// A match overwrites the status only when it is UpToDate or HasServerError, or
				// when it has no text yet. Any other existing status is kept.
				if (SWStatus.Status is SWPackageStatus.UpToDate or SWPackageStatus.HasServerError || string.IsNullOrEmpty(SWStatus.StatusText))
					SWStatus.SetStatus(SWPackageStatus.IsInstalled, Loc.Get("Status.Installed"));
			}
			else
			{
				// With no match, the row is marked UpToDate with the "not installed" text.
				SWStatus.SetStatus(SWPackageStatus.UpToDate, Loc.Get("Status.NotInstalled"));
			}
		}
	}

	#region IEqualityComparer

	/// <summary>
	/// A null x or a null display name or publisher makes the result false, so rows with null names
	/// never compare equal. Names and publishers are compared ignoring case, and install counts
	/// match when both are equal or both are null.
	/// </summary>
	public bool Equals(SWPackageViewModel? x, SWPackageViewModel? other) =>
		x?.AppDisplayName?.Equals(other?.AppDisplayName, StringComparison.OrdinalIgnoreCase) == true &&
		x?.Publisher?.Equals(other?.Publisher, StringComparison.OrdinalIgnoreCase) == true &&
		object.Equals(x?.PackageInstalls?.Count, other?.PackageInstalls?.Count) &&
		x?.LicenseType.Equals(other?.LicenseType) == true;

	/// <inheritdoc />
	public int GetHashCode([DisallowNull] SWPackageViewModel obj) =>
		HashCode.Combine(
			StringComparer.OrdinalIgnoreCase.GetHashCode(obj.AppDisplayName ?? string.Empty),
			StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Publisher ?? string.Empty),
			obj.PackageInstalls?.Count,
			obj.LicenseType);
	#endregion
	#region ISWInstallerViewModel
	/// <summary>
	/// These explicit interface members forward to the inherited members of the same names.
	/// </summary>
	PackageExecutionContext? ISWInstallerViewModel.ExecutionContext => ExecutionContext;
	SWStatusModel ISWInstallerItem.SWStatus => SWStatus;
	bool ISWInstallerItem.HasDescription => HasDescription;

	#endregion

	/// <summary>
	/// The version part is empty when no install is selected.
	/// </summary>
	public override string ToString() =>
		$"{AppDisplayName} {SelectedInstall?.AppDisplayVersion} ({Publisher})";
}
