/*
 * Minimizes a WPF window at startup and can hide its taskbar button while it is minimized. Four
 * attached properties on a Window drive it: the first change to any of them builds one static
 * helper instance from the window's current values, and later changes only update that instance's
 * fields. The helper applies the state once when it is attached and again on the window's
 * Initialized event. It then tracks StateChanged to keep ShowInTaskbar in step with the minimized
 * state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

namespace ZalnoRia.Core.WPF.Utils;


public class MinimizeWindowHelper : IDisposable
{
    private readonly Window _window;
    /// <summary>
    /// When false, ShowInTaskbar is tied to the window not being minimized, so the taskbar button
    /// disappears while the window is minimized.
    /// </summary>
    private bool _showInTaskbarWhenMinimized;
    private bool _minimizedIsDefault;
    /// <summary>
    /// Command-line argument that cancels MinimizedIsDefault; null or empty means no override is
    /// possible.
    /// </summary>
    private string? _windowStateNormalSwitch;
    /// <summary>
    /// Command-line argument that forces minimizing when MinimizedIsDefault is false; null or empty
    /// disables it.
    /// </summary>
    private string? _windowStateMinimizedSwitch;

    public static readonly DependencyProperty MinimizedIsDefaultProperty = DependencyProperty.RegisterAttached("MinimizedIsDefault",
            typeof(bool),
            typeof(MinimizeWindowHelper),
            new FrameworkPropertyMetadata(false, OnMinimizedIsDefault));

    public static readonly DependencyProperty ShowInTaskbarWhenMinimizedProperty = DependencyProperty.RegisterAttached("ShowInTaskbarWhenMinimized",
            typeof(bool),
            typeof(MinimizeWindowHelper),
            new FrameworkPropertyMetadata(true, OnShowInTaskbarWhenMinimized));

    public static readonly DependencyProperty WindowStateNormalSwitchProperty = DependencyProperty.RegisterAttached("WindowStateNormalSwitch",
            typeof(string),
            typeof(MinimizeWindowHelper),
            new FrameworkPropertyMetadata(null, OnWindowStateNormalSwitch));

    public static readonly DependencyProperty WindowStateMinimizedSwitchProperty = DependencyProperty.RegisterAttached("WindowStateMinimizedSwitch",
            typeof(string),
            typeof(MinimizeWindowHelper),
            new FrameworkPropertyMetadata(null, OnWindowStateMinimizedSwitch));

    public MinimizeWindowHelper(Window window)
    {
        // The other fields keep their defaults, so with this constructor the window starts normal
        // and its taskbar button is hidden whenever it is minimized.
        _window = window;
    }

    public MinimizeWindowHelper(Window window,
        bool showInTaskbarWhenMinimized,
        bool minimizedIsDefault,
        string? windowStateNormalSwitch,
        string? windowStateMinimizedSwitch)
    {
        _showInTaskbarWhenMinimized = showInTaskbarWhenMinimized;
        _minimizedIsDefault = minimizedIsDefault;
        _windowStateNormalSwitch = windowStateNormalSwitch;
        _windowStateMinimizedSwitch = windowStateMinimizedSwitch;
        _window = window;
    }

    private void OnInitialized(object? sender, EventArgs eventArgs)
    {
        SetWindowState();
    }

    [MemberNotNull(nameof(_trayWindow))]
    static void EnsureTrayWindow(DependencyObject d, Window window)
    {
        // Only one helper exists for the whole process, and it stays bound to the window that
        // triggered its creation; later calls with other windows return here.
        if (_trayWindow is not null)
            return;

        // All four attached values are read here, not just the one that changed, so the helper
        // starts with whatever the window already has set.
        _trayWindow = new MinimizeWindowHelper(window,
            GetShowInTaskbarWhenMinimized(d),
            GetMinimizedIsDefault(d),
            GetWindowStateNormalSwitch(d),
            GetWindowStateMinimizedSwitch(d));

        _trayWindow.Attach();
    }

    protected virtual void SetWindowState()
    {
        // The list includes the executable path as its first element, but that path would only
        // match a switch set to the same text.
        var commandLine = Environment.GetCommandLineArgs().ToList();

        // Matching ignores case, so a switch "--show" is also found as "--SHOW"; it must equal a
        // whole argument, and a prefix is not enough.
        var defaultOverride = !string.IsNullOrEmpty(_windowStateNormalSwitch) && commandLine.Any(x => x.Equals( _windowStateNormalSwitch, StringComparison.OrdinalIgnoreCase));

        // apply minimized state if activated by default
        if (_minimizedIsDefault)
        {
            // Example: MinimizedIsDefault is true, the normal switch is "--show" and the arguments
            // contain "--show", so defaultOverride is true and the window keeps its current state.
            if (!defaultOverride && _window.WindowState != WindowState.Minimized)
            {
                _window.WindowState = WindowState.Minimized;
            }
        }
        // if not do it manually if command line argument is present
        else
        {
            if (!string.IsNullOrEmpty(_windowStateMinimizedSwitch) && 
                commandLine.Any(x => x.Equals( _windowStateMinimizedSwitch, StringComparison.OrdinalIgnoreCase)) &&
                _window.WindowState != WindowState.Minimized)
            {
                _window.WindowState = WindowState.Minimized;
            }
        }

        // Runs after any minimizing above, so the taskbar flag matches the final state.
        if (!_showInTaskbarWhenMinimized)
        {
            _window.ShowInTaskbar = _window.WindowState != WindowState.Minimized;
        }
    }

    public static void SetMinimizedIsDefault(DependencyObject dependencyObject, bool enabled)
    {
        dependencyObject.SetValue(MinimizedIsDefaultProperty, enabled);
    }

    public static bool GetMinimizedIsDefault(DependencyObject dependencyObject)
    {
        return (bool)dependencyObject.GetValue(MinimizedIsDefaultProperty);
    }

    private static void OnMinimizedIsDefault(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Window window) return;
        var value = (bool)e.NewValue;
        // In a WPF change callback, GetValue already returns the new value, so the helper is built
        // with it; the assignment below keeps the field correct when the helper already existed.
        EnsureTrayWindow(dependencyObject, window);
        _trayWindow!._minimizedIsDefault = value;
    }


    public static void SetShowInTaskbarWhenMinimized(DependencyObject dependencyObject, bool enabled)
    {
        dependencyObject.SetValue(ShowInTaskbarWhenMinimizedProperty, enabled);
    }

    public static bool GetShowInTaskbarWhenMinimized(DependencyObject dependencyObject)
    {
        return (bool)dependencyObject.GetValue(ShowInTaskbarWhenMinimizedProperty);
    }

    private static void OnShowInTaskbarWhenMinimized(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Window window) return;
        var value = (bool)e.NewValue;
        EnsureTrayWindow(dependencyObject, window);
        _trayWindow!._showInTaskbarWhenMinimized = value;

        // Applied to the window that raised the change, which may differ from the window the
        // shared helper is bound to.
        if (!value)
        {
            window.ShowInTaskbar = window.WindowState != WindowState.Minimized;
        }
        else
        {
            // Turning the option back on restores the taskbar button at once, even while
            // minimized.
            window.ShowInTaskbar = true;
        }
    }

    private static void OnWindowStateNormalSwitch(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is Window window)
        {
            // A cleared value becomes an empty string, which SetWindowState treats like null.
            var value = (e.NewValue as string) ?? string.Empty;
            EnsureTrayWindow(dependencyObject, window);
            _trayWindow!._windowStateNormalSwitch = value;
        }
    }

    public static void SetWindowStateNormalSwitch(DependencyObject dependencyObject, string value)
    {
        dependencyObject.SetValue(WindowStateNormalSwitchProperty, value);
    }

    public static string? GetWindowStateNormalSwitch(DependencyObject dependencyObject)
    {
        return dependencyObject.GetValue(WindowStateNormalSwitchProperty) as string;
    }

    private static void OnWindowStateMinimizedSwitch(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Window window) return;
        var value = e.NewValue as string;
        EnsureTrayWindow(dependencyObject, window);
        _trayWindow!._windowStateMinimizedSwitch = value;
    }

    public static void SetWindowStateMinimizedSwitch(DependencyObject dependencyObject, string value)
    {
        dependencyObject.SetValue(WindowStateMinimizedSwitchProperty, value);
    }

    public static string? GetWindowStateMinimizedSwitch(DependencyObject dependencyObject)
    {
        return dependencyObject.GetValue(WindowStateMinimizedSwitchProperty) as string;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Re-evaluates on every minimize and restore, so the button hides on minimize and returns
        // on restore.
        if (!_showInTaskbarWhenMinimized)
        {
            _window.ShowInTaskbar = _window.WindowState != WindowState.Minimized;
        }
    }

    /// <summary>
    /// Shared by every window that sets one of the attached properties; created lazily by
    /// EnsureTrayWindow.
    /// </summary>
    private static MinimizeWindowHelper? _trayWindow;

    private void Attach()
    {
        if (_window is not null)
        {
            _window.Initialized += OnInitialized;
            // Applies the state immediately as well, because the attached values may be set after
            // the Initialized event has already fired.
            SetWindowState();
            _window.StateChanged += OnStateChanged;
        }
    }

    public void Dispose()
    {
        if (_window is not null)
        {
            // Removes the handlers that Attach added; the window's current WindowState and
            // ShowInTaskbar values are left as they are.
            _window.Initialized -= OnInitialized;
            _window.StateChanged -= OnStateChanged;
        }
        GC.SuppressFinalize(this);
    }
}
