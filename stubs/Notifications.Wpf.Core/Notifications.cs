// Stand-in for Notifications.Wpf.Core, which is not served: only the members the project calls,
// written from those callers. A notification is a small topmost window that doesn't take focus,
// stacked with the others in the bottom-right corner of the work area.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Notifications.Wpf.Core
{
    /// <summary>
    /// The library's NotificationType also has a Success value, which this stub lacks.
    /// </summary>
    public enum NotificationType { Information, Warning, Error }

    public enum NotificationShowResult
    {
        Success,

        /// <summary>No UI dispatcher to create the window on (no Application and none on the calling thread), or it is shutting down.</summary>
        NoDispatcher,
    }

    public sealed class NotificationContent
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public NotificationType Type { get; set; }
    }

    /// <summary>Shows notification windows; every window still open is closed by DisposeAsync.</summary>
    public sealed class NotificationManager : IAsyncDisposable
    {
        private const double WindowWidth = 340;
        private const double Gap = 8;
        private readonly object _gate = new();
        private readonly List<(Guid Id, Window Window)> _shown = []; // oldest first, drawn lowest
        private bool _disposed;

        /// <summary>
        /// Shows the notification on the UI dispatcher. It closes after expirationTime (a zero, negative or
        /// longer-than-a-timer-can-wait time, e.g. TimeSpan.MaxValue, means it stays), on CloseAsync(id), on its
        /// × button, or when clicked, which first runs onClick(id). However it closes, onClose(id) runs once.
        /// Showing an id that is already shown replaces that notification. areaName must be null: only the
        /// screen corner is supported.
        /// </summary>
        public async Task<NotificationShowResult> ShowActionAsync(Guid identifier, NotificationContent content, string? areaName,
            TimeSpan expirationTime, Func<Guid, Task>? onClick, Action<Guid>? onClose, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(content);
            // The library places a notification in the NotificationArea control named by areaName.
            // This stub has no such areas, so it throws instead of looking one up.
            if (areaName is not null)
                throw new NotSupportedException("Only notifications in the screen corner (areaName null) are supported.");
            ObjectDisposedException.ThrowIf(_disposed, this);
            token.ThrowIfCancellationRequested();
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher is null || dispatcher.HasShutdownStarted)
                return NotificationShowResult.NoDispatcher;
            await OnDispatcher(dispatcher, () => Show(identifier, content, expirationTime, onClick, onClose), token);
            return NotificationShowResult.Success;
        }

        public Task CloseAsync(Guid identifier)
        {
            Window? window;
            lock (_gate)
                window = _shown.FirstOrDefault(entry => entry.Id == identifier).Window;
            return window is null ? Task.CompletedTask : OnDispatcher(window.Dispatcher, () => CloseIfShown(window), default);
        }

        public async ValueTask DisposeAsync()
        {
            Window[] windows;
            lock (_gate)
            {
                _disposed = true;
                windows = _shown.Select(entry => entry.Window).ToArray();
            }
            foreach (var window in windows.Where(window => !window.Dispatcher.HasShutdownStarted))
                await OnDispatcher(window.Dispatcher, () => CloseIfShown(window), default);
        }

        private static Task OnDispatcher(Dispatcher dispatcher, Action action, CancellationToken token)
        {
            if (!dispatcher.CheckAccess())
                return dispatcher.InvokeAsync(action, DispatcherPriority.Normal, token).Task;
            action();
            return Task.CompletedTask;
        }

        private void Show(Guid id, NotificationContent content, TimeSpan expiration, Func<Guid, Task>? onClick, Action<Guid>? onClose)
        {
            Window? previous;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                previous = _shown.Find(entry => entry.Id == id).Window;
            }
            if (previous is not null)
                CloseIfShown(previous);

            var window = new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
                Focusable = false, Topmost = true, Width = WindowWidth, SizeToContent = SizeToContent.Height, Cursor = Cursors.Hand,
            };
            window.Content = CreateContent(content, () => CloseIfShown(window));
            var timer = expiration > TimeSpan.Zero && expiration.TotalMilliseconds <= int.MaxValue
                ? new DispatcherTimer(expiration, DispatcherPriority.Normal, (_, _) => CloseIfShown(window), window.Dispatcher)
                : null;
            var clicked = false;
            window.MouseLeftButtonUp += async (_, _) =>
            {
                if (clicked)
                    return;
                clicked = true;
                try
                {
                    if (onClick is not null)
                        await onClick(id);
                }
                finally
                {
                    CloseIfShown(window);
                }
            };
            window.SizeChanged += (_, _) => Restack();
            window.Closed += (_, _) =>
            {
                timer?.Stop();
                lock (_gate)
                    _shown.RemoveAll(entry => entry.Window == window);
                Restack();
                onClose?.Invoke(id);
            };
            lock (_gate)
                _shown.Add((id, window));
            window.Show();
            Restack();
        }

        private void CloseIfShown(Window window)
        {
            bool shown;
            lock (_gate)
                shown = _shown.Exists(entry => entry.Window == window);
            if (shown)
                window.Close();
        }

        /// <summary>Places the shown windows of this thread from the bottom-right corner of the work area upwards.</summary>
        private void Restack()
        {
            Window[] windows;
            lock (_gate)
                windows = _shown.Select(entry => entry.Window).Where(window => window.CheckAccess()).ToArray();
            var area = SystemParameters.WorkArea;
            var bottom = area.Bottom - Gap;
            foreach (var window in windows)
            {
                window.Left = area.Right - WindowWidth - Gap;
                window.Top = bottom - window.ActualHeight;
                bottom = window.Top - Gap;
            }
        }

        private static Border CreateContent(NotificationContent content, Action close)
        {
            var (accent, glyph) = content.Type switch
            {
                NotificationType.Warning => (Color.FromRgb(0xE0, 0x8A, 0x00), "\u26A0"),
                NotificationType.Error => (Color.FromRgb(0xD1, 0x34, 0x38), "\u2716"),
                _ => (Color.FromRgb(0x1E, 0x78, 0xD7), "\u2139"),
            };
            var accentBrush = new SolidColorBrush(accent);
            var icon = new Border
            {
                Width = 40, Background = accentBrush,
                Child = new TextBlock { Text = glyph, FontSize = 18, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            var closeButton = new Button
            {
                Content = "\u2715", Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Top, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Foreground = Brushes.Gainsboro, Cursor = Cursors.Arrow, Focusable = false,
            };
            closeButton.Click += (_, _) => close();
            var text = new StackPanel
            {
                Margin = new Thickness(10, 8, 4, 10),
                Children =
                {
                    new TextBlock { Text = content.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = content.Message, Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.Gainsboro, TextWrapping = TextWrapping.Wrap },
                },
            };
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(closeButton, Dock.Right);
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)), BorderBrush = accentBrush, BorderThickness = new Thickness(1),
                Child = new DockPanel { Children = { icon, closeButton, text } },
            };
        }
    }
}
