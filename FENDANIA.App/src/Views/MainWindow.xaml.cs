/*
 * Runs the main shell window. It builds the title from the assembly version, gives the XAML menu
 * items to the MainViewModel, and opens the login window when a messenger asks for it. On load and
 * on every activation it tries to present the startup dialogs. Closing with the settings workspace
 * open is paused once so the view model can commit it; after the window closes, the tray icon is
 * disposed and the application shut down. A window hook follows the system color mode, and mouse
 * handlers let the content of a dialog host be dragged through its render transform.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Images;
using MahApps.Metro.Controls;
using Microsoft.Extensions.Logging;
using NullSoftware.ToolKit;
using FENDANIA.App.UI.Messaging;
using FENDANIA.App.UI.ViewModels;
using System.Linq;
using System.Diagnostics;
using Button = System.Windows.Controls.Button;

namespace FENDANIA.App.Views
{
    public sealed partial class MainWindow : MahApps.Metro.Controls.MetroWindow, IDisposable
    {

        /// <summary>
        /// Set before disposal is attempted, so the tray icon is disposed at most once even when
        /// Dispose, the finalizer and Closed all call in, and a failed attempt is not retried.
        /// </summary>
        private bool _isTrayIconDisposed = false;
        /// <summary>
        /// Last pointer position relative to the dragged element; each move shifts the element by
        /// the change from this point.
        /// </summary>
        private double _positionX;
        private double _positionY;
        /// <summary>
        /// Element being dragged inside the dialog host; null means no drag is in progress.
        /// </summary>
        private UIElement? _uiElementHolder;

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                // Starts on top so the first window shows in front; OnActivated clears it at the
                // first activation.
                Topmost = true;

                // on start
                if (DataContext is not MainViewModel model)
                {
                    App.Logger?.LogError("Data context is not MainViewModel: {DataContext}", DataContext);
                }
                else
                {
                    // The menu items are declared in XAML, so the view model takes them from the
                    // list's source collection here, and takes them again once Initialized is
                    // raised.
                    model.MenuItems = MenuList.Items.SourceCollection.OfType<MenuItemModel>().ToList();
                }

                Initialized += (object? sender, EventArgs args) =>
                {
                    if (DataContext is MainViewModel model)
                    {
                        model.MenuItems = MenuList.Items.SourceCollection.OfType<MenuItemModel>().ToList();
                    }
                    else
                    {
                        App.Logger?.LogError("Data context is not MainViewModel: {DataContext}", DataContext);
                    }
                };

                Loaded += (object sender, RoutedEventArgs args) =>
                {
                    try
                    {
                        if (FindResource("NotifyIcon") is TrayIcon notifyIcon)
                        {
                            notifyIcon.Title = "QuickInstaller";
                        }
                        // After the rest of the tree has loaded, so the DialogHost DialogRoot is there.
                        Dispatcher.BeginInvoke(PresentStartupDialogs, DispatcherPriority.Loaded);
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogCritical(ex, ex.Message);
                        ex.ShowErrorMessageBox(true);
                    }

                };

                // Init title
                string titleBase = "QuickInstaller";
                Title = $"{titleBase} {Assembly.GetExecutingAssembly().GetName().Version}";

                // Setup event handlers

                WeakReferenceMessenger.Default.Register<MainWindowMessage>(this, (r, m) =>
                {
                    // The window is not shown here; the message's OpenWindow callback decides how,
                    // and without a callback the new window is dropped.
                    if (m.MessageId == MainWindowMessageIds.OpenLogin)
                    {
                        var newWindow = new LoginWindow();
                        m.OpenWindow?.Invoke(newWindow);
                    }
                });
                Icon = ImageHelper.GetResourceImage("QuickInstaller", "Resources/App.Ico");
                App.Logger?.LogDebug("Main Window initialized.");
            }
            catch (Exception ex)
            {
                App.Logger?.LogCritical(ex, ex.Message);
                ex.ShowErrorMessageBox(true);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = (HwndSource)PresentationSource.FromVisual(this)!;
            // The hook lets HandleHwnd see raw window messages that WPF does not raise as events.
            source!.AddHook(HandleHwnd);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // Only the first activation enters here: clearing Topmost leaves an ordinary window,
            // and Activate keeps it focused after the change.
            if (Topmost)
            {
                Topmost = false;
                Activate();
            }

            // Runs on every activation, so dialogs that found the window not ready at load get
            // another chance.
            PresentStartupDialogs();
        }

        /// <summary>
        /// While the window is loaded, shown and active with no dialog open, presents the release
        /// notes of a new version, then the sharing offer, then the queued blocking conditions; the
        /// view model shows each at most once a session.
        /// </summary>
        private async void PresentStartupDialogs()
        {
            if (DataContext is not MainViewModel vm)
                return;

            // The readiness check is a local function so the first two calls can check it again
            // later; the third receives only its value at this moment.
            bool IsReady() => IsLoaded && IsVisible && IsActive && WindowState != WindowState.Minimized
                && !MaterialDesignThemes.Wpf.DialogHost.IsDialogOpen("DialogRoot");
            try
            {
                await vm.PresentReleaseNotesIfEligibleAsync(IsReady);
                await vm.PresentDiagnosticConsentOfferIfEligibleAsync(IsReady);
                await vm.PresentPendingBlockingConditionsAsync(IsReady());
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Presenting the startup dialogs failed");
            }
        }

        private bool _settingsCommittedOnExit;

        /// <summary>
        /// Closing with the settings workspace open first commits it, so its changes (the
        /// scheduled tasks among them) take effect; the window then closes.
        /// </summary>
        private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag lets the second Close, issued in finally, pass straight through, so the
            // window closes even when the commit throws.
            if (_settingsCommittedOnExit || DataContext is not MainViewModel { IsSettingsWorkspaceOpen: true } main)
                return;
            // Closing is cancelled here because the commit is awaited and this handler returns
            // before it finishes.
            e.Cancel = true;
            _settingsCommittedOnExit = true;
            try
            {
                await main.CommitSettingsWorkspaceOnExitAsync();
            }
            finally
            {
                Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // The tray icon is disposed before shutdown, so it is removed before the
                // application exits.
                DisposeTrayIcon();
                // That is necessary for example on short by Alt + F4
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                App.Logger?.LogCritical(ex, ex.Message);
                ex.ShowErrorMessageBox(true);
            }
        }

        private void DisposeTrayIcon()
        {
            if (_isTrayIconDisposed)
                return;
            _isTrayIconDisposed = true;

            try
            {
                if (FindResource("NotifyIcon") is TrayIcon notifyIcon)
                {
                    notifyIcon.Visibility = System.Windows.Visibility.Collapsed;
                    notifyIcon.Dispose();
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogCritical(ex, ex.Message);
                ex.ShowErrorMessageBox(true);
            }
        }

        private void ReleaseUnmanagedResources()
        {
            DisposeTrayIcon();
        }

        public void Dispose()
        {
            ReleaseUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer reaches the same once-only disposal as Dispose, which suppresses it when
        /// called.
        /// </summary>
        ~MainWindow()
        {
            ReleaseUnmanagedResources();
        }

        /// <summary>
        /// A minimized window goes to the tray while MinimizeToTray is set; App sets it for the
        /// first show, so a /MINIMIZED start lands in the tray.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Hiding is deferred through the dispatcher so that it runs after the state change has
            // been processed.
            if (WindowState == WindowState.Minimized && DataContext is MainViewModel { Settings.MinimizeToTray: true } vm)
                Dispatcher.BeginInvoke(() => vm.HideWindowCommand.Execute(null));
        }

        /// <summary>
        /// Windows message sent when a system setting changes; lParam may name the area that
        /// changed.
        /// </summary>
        private const int WM_SETTINGCHANGE = 0x1a;

        private IntPtr HandleHwnd(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only a broadcast with wParam zero that names ImmersiveColorSet, the area Windows
            // names when its color mode changes, is forwarded to the settings view model. The
            // message is never marked handled, so WPF and other hooks still receive it.
            if (msg == WM_SETTINGCHANGE && wParam == IntPtr.Zero && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet")
            {
                var vm = DataContext as MainViewModel;
                if (vm == null)
                    return IntPtr.Zero;

                vm.SettingsVM.SystemColorModeChanged();
            }
            return IntPtr.Zero;
        }

        private void DialogHost_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_uiElementHolder is null)
                return;

            // Records where the press landed inside the held element; with nothing held, no drag
            // starts here.
            Point relativePosition = Mouse.GetPosition(_uiElementHolder);
            _positionX = relativePosition.X;
            _positionY = relativePosition.Y;
        }

        private void DialogHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _uiElementHolder is not null)
            {
                try
                {
                    Point relativePosition = Mouse.GetPosition(_uiElementHolder);
                    double positionX = relativePosition.X;
                    double positionY = relativePosition.Y;

                    // Trace: with the offset at 10, the last position at 50 and the pointer now at
                    // 55, X becomes 55 + 10 - 50 = 15, moving the element 5 units, and 55 becomes
                    // the new last position.
                    var content = _uiElementHolder.RenderTransform;
                    var contentX = content.Value.OffsetX;
                    var contentY = content.Value.OffsetY;
                    content.SetValue(TranslateTransform.XProperty, positionX + contentX - _positionX);
                    content.SetValue(TranslateTransform.YProperty, positionY + contentY - _positionY);

                    _positionX = positionX;
                    _positionY = positionY;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    throw;
                }
            }
        }

        private void DialogHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_uiElementHolder is not null)
                return;

            // The first visual child of the dialog host becomes the drag target; a drag already in
            // progress keeps its element.
            var uiElement = (UIElement)VisualTreeHelper.GetChild((DependencyObject)sender, 0);

            if (uiElement is not null)
                _uiElementHolder = uiElement;
        }

        private void DialogHost_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing any button ends the drag, and the element stays where it was moved.
            _uiElementHolder = null;
        }

        private void MenuItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the element that holds mouse capture. A ScrollBar among its ancestors
            // means the release ended a scroll inside the menu, so the menu stays open. Otherwise,
            // or when nothing is captured, unchecking the toggle closes it.
            DependencyObject? element = Mouse.Captured as DependencyObject;
            while (element != null)
            {
                if (element is System.Windows.Controls.Primitives.ScrollBar)
                    return;

                element = VisualTreeHelper.GetParent(element);
            }

            MenuToggleButton.IsChecked = false;
        }
    }
}
