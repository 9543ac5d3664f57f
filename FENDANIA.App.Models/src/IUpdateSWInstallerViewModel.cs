using System.Threading.Tasks;
using System.Windows;
using ZalnoRia.InstalledApps.Models;
using CommunityToolkit.Mvvm.Input;

namespace FENDANIA.App.Models;

public interface IUpdateSWInstallerViewModel : IUpdateSWInstaller
{
	/// <summary>
	/// The parameter chooses which kind of ignore to apply.
	/// </summary>
	AsyncRelayCommand<IgnoreVersionType> IgnoreUpdateCommand { get; }

	RelayCommand UninstallAppCommand { get; }

	bool CanUninstall { get; }

	/// <summary>Refreshes the row's commands after its state changed.</summary>
	void RaiseCanExecuteCommands();

	/// <summary>
	/// True while this row's data is being reloaded.
	/// </summary>
	bool IsRefreshing { get; }

	/// <summary>
	/// Takes a snapshot of the live installed inventory before a bound install
	/// trigger changes the system.
	/// </summary>
	void CaptureInstallObservation();

	/// <summary>Discards the current install observation bookkeeping.</summary>
	void ClearInstallObservation();

	/// <summary>
	/// Refreshes observed app facts from the current inventory and returns whether
	/// a facet that can change a visible or write-back decision changed.
	/// </summary>
	bool ConsumeInstallObservationChange();

	/// <summary>
	/// Reloads the local operating system inventory after an install operation and
	/// returns whether an installed app can now be associated with this row.
	/// </summary>
	Task<bool> VerifyInstallReflectionAsync(System.Threading.CancellationToken ct);

	RelayCommand<string> OpenLocationCommand { get; }

	/// <summary>
	/// The boolean parameter is passed through to the install run.
	/// </summary>
	AsyncRelayCommand<bool> RunInstallExecutableCommand { get; }

	RelayCommand SubmitAppCommand { get; }

	/// <summary>The service's submission record for this app, when it has one.</summary>
	SWAppSubmission? Submission { get; set; }

	/// <summary>
	/// Settable so that the submission data can enable or disable submitting.
	/// </summary>
	bool CanSubmitApp { get; set; }

	Visibility SubmitAppButtonVisible { get; }

	string SubmitAppButtonText { get; }

	/// <summary>Refresh the submit-change indicator after app or submission data changed.</summary>
	void OnSubmissionPropertyChanged();
}
