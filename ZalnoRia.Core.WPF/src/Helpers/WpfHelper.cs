using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF.Helpers;

public static class WpfHelper
{
    /// <summary>
    /// Runs the action on the application's UI thread and waits for it. Without a WPF application
    /// it runs on the calling thread; once the dispatcher is shutting down it doesn't run.
    /// </summary>
    public static void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        => Invoke<object?>(() =>
        {
            action();
            return null;
        }, priority);

    /// <summary>
    /// Runs the function on the application's UI thread and returns its result; default when the
    /// dispatcher is shutting down and the function didn't run.
    /// </summary>
    public static T? Invoke<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            return func();

        return dispatcher.HasShutdownStarted ? default : dispatcher.Invoke(func, priority);
    }

    /// <summary>Makes WPF bindings format numbers and dates with the current culture instead of en-US.</summary>
    public static void SetToUseCurrentCulture()
        => FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
}
