/*
 * Backs the restart-Windows dialog by mirroring the restart-on-app-close choice into the shared
 * MainViewModel settings. On OK it flags Windows for restart, closes the dialog, and either exits
 * the application at once or leaves the restart until the app closes. Either way it shows a timed
 * status message and logs the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalnoRia.Core.WPF.Localization;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Presentation;
using System;

namespace FENDANIA.App.UI.ViewModels {
    public class RestartWindowsViewModel: ObservableRecipient {
        private readonly MainViewModel _mainVM;
        private bool _restartOnAppClose;
        private bool _restartOnDialogClose = true;
        private RelayCommand _restartWindowsCommand;

        public RestartWindowsViewModel(MainViewModel mainVM) {
            _mainVM = mainVM;

            // Going through the setter writes the loaded value straight back to settings, so
            // nothing changes on open.
            RestartOnAppClose = _mainVM.Settings.RestartOnAppClose;

            // The dialog-close option starts as the opposite of the saved choice.
            RestartOnDialogClose = !RestartOnAppClose;
        }

        public bool RestartOnAppClose {
            get => _restartOnAppClose;
            set {
                SetProperty(ref _restartOnAppClose, value);

                _mainVM.Settings.RestartOnAppClose = _restartOnAppClose;
            }
        }

        public bool RestartOnDialogClose {
            get => _restartOnDialogClose;
            set => SetProperty(ref _restartOnDialogClose, value);
        }

        /// <summary>
        /// The command is created on first access and then reused.
        /// </summary>
        public RelayCommand OKClickedCommand => _restartWindowsCommand ??= new RelayCommand(RestartWindows);

        private void RestartWindows() {
            // Both branches set this flag; they differ only in whether the application exits now.
            _mainVM.Settings.RestartWindowsOnAppClose = true;

            DialogHost.CloseDialogCommand.Execute(parameter: null, target: null);

            if(!RestartOnAppClose) {
                PublishRestartStatus(Loc.Get("RestartWindows.Restarting"), "Restarting Windows...");

                _mainVM.ExitApplicationCommand.Execute(parameter: null);
            } else {
                PublishRestartStatus(Loc.Get("RestartWindows.RestartOnCloseSet"), "Set Windows to restart on application close");
            }
        }

        private void PublishRestartStatus(string message, string logMessage) {
            // One occurrence id ties the status event and the log entry together.
            FailureOccurrence restartOccurrence = FailureOccurrence.Start();

            // The localized message replaces the first field, while the second is preserved. It
            // disappears after RefreshTimeout milliseconds, so 3000 gives three seconds.
            _mainVM.StatusPresenter.Publish(
                new StatusPresentationEvent(
                    restartOccurrence.Id,
                    nameof(RestartWindowsViewModel),
                    StatusFieldChange.Set(message),
                    StatusFieldChange.Preserve,
                    StatusPresentationTone.Information,
                    StatusPresentationLifetime.After(TimeSpan.FromMilliseconds(_mainVM.RefreshTimeout))
                )
            );

            // The log uses the fixed English text, and the logging result is discarded.
            _ = _mainVM.Logger.TryLogOccurrence(
                restartOccurrence,
                LogLevel.Information,
                QuickInstallerEventIds.StatusOccurrence,
                null,
                "Windows restart status changed. Outcome={Outcome}.",
                logMessage
            );
        }
    }
}
