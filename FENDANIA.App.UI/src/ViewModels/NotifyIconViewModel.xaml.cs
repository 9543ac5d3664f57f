/*
 * Provides commands for a tray icon that show or hide the application's main window or shut the
 * application down. Each command is created on the first read of its property and cached in a
 * field, so every later read returns the same instance.
 */
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace FENDANIA.App.UI.ViewModels
{
    public class NotifyIconViewModel
    {
        private RelayCommand? _showWindowCommand;
        private RelayCommand? _hideWindowCommand;
        private RelayCommand? _exitApplicationCommand;

        /// <summary>
        /// CanExecute is false while there is no current Application or MainWindow; the
        /// null-conditional calls make Execute do nothing in that case as well.
        /// </summary>
        public RelayCommand ShowWindowCommand
        {
            get
            {
                return _showWindowCommand
                    ?? (_showWindowCommand = new RelayCommand(() =>
                {
                    Application.Current?.MainWindow?.Show();
                }, () => Application.Current?.MainWindow != null));
            }
        }

        public RelayCommand HideWindowCommand
        {
            get
            {
                return _hideWindowCommand
                    ?? (_hideWindowCommand = new RelayCommand(() =>
                {
                    Application.Current?.MainWindow?.Hide();
                }, () => Application.Current?.MainWindow != null));
            }
        }

        /// <summary>
        /// No CanExecute predicate is given, so the command is always enabled; it does nothing when
        /// Application.Current is null.
        /// </summary>
        public RelayCommand ExitApplicationCommand
        {
            get
            {
                return _exitApplicationCommand
                    ?? (_exitApplicationCommand = new RelayCommand(() =>
                {
                    Application.Current?.Shutdown();
                }));
            }
        }
    }
}
