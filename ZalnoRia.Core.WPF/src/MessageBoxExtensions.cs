using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF;

public static class MessageBoxExtensions
{
    /// <summary>
    /// Serializes message-box calls made from different threads. It is taken on the UI thread, so
    /// no thread holds it while it waits for the dispatcher.
    /// </summary>
    private static readonly object LockObject = new();

    /// <summary>
    /// Prefers the first active window, then MainWindow. Gives null when there is no current
    /// Application.
    /// </summary>
    public static Window GetActive()
    {
        var application = Application.Current;

        if (application == null)
        {
            return null;
        }

        foreach (var window in application.Windows.OfType<Window>().Where(window => window.IsActive))
        {
            return window;
        }

        return application.MainWindow;
    }

    public static MessageBoxResult ShowMessageBox(this string message, string title, MessageBoxButton messageBoxButton, MessageBoxImage messageBoxImage)
    {
        return WpfHelper.Invoke(() =>
        {
            lock (LockObject)
            {
                var activeForm = GetActive();

                // Owned by the active window, the box stays in front of it and is modal to it.
                // Without an owner it is shown unowned.
                if (activeForm != null)
                {
                    return MessageBox.Show(activeForm, message, title, messageBoxButton, messageBoxImage);
                }
                return MessageBox.Show(message, title, messageBoxButton, messageBoxImage);
            }
        }, DispatcherPriority.Normal);
    }

    public static void ShowErrorMessageBox(this Exception ex, bool getInnerMostEx = true, string? title = null)
    {
        // By default this shows the full ToString of GetMostInnerException's result, stack trace
        // included. Passing false shows only the outer message.
        string msg = getInnerMostEx ? ex.GetMostInnerException().ToString() : ex.Message;
        ShowMessageBox(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Title defaults to the localized "Common.Warning" string with a
    /// hard-coded English fallback. Callers can override.
    /// </summary>
    public static void ShowWarningBox(this string message, string? title = null)
        => ShowMessageBox(message, title ?? DefaultTitle("Common.Warning", "Warning"),
                          MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Unlike ShowWarningBox and ShowYesNoBox, no default title is supplied.
    /// </summary>
    public static void ShowErrorBox(this string message, string? title = null)
        => ShowMessageBox(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void ShowInfoBox(this string message, string? title = null)
        => ShowMessageBox(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Shows a yes/no confirmation. The default title comes from the
    /// <c>Common.Confirm</c> localization key (with an English fallback);
    /// callers can override it. Returns true when the user picked Yes.
    /// </summary>
    public static bool ShowYesNoBox(this string message, string? title = null,
                                    MessageBoxImage messageBoxImage = MessageBoxImage.Question)
    {
        // Only an explicit Yes returns true. No, or closing the box, returns false.
        var result = ShowMessageBox(message, title ?? DefaultTitle("Common.Confirm", "Confirm"),
                                    MessageBoxButton.YesNo, messageBoxImage);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Resolves a localized title via Loc.Get with a fallback when the key
    /// is missing from the dictionary (Loc.Get returns the key itself in
    /// that case).
    /// </summary>
    private static string DefaultTitle(string key, string fallback)
    {
        var loc = Loc.Get(key);
        // A key whose translation equals the key itself also falls back.
        return loc == key ? fallback : loc;
    }
}
