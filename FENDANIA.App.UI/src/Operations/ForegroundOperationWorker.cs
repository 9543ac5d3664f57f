using System.Windows.Threading;
using ZalnoRia.Core.WPF.Helpers;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Moves foreground operation work off and back onto the UI thread.
/// </summary>
internal static class ForegroundOperationWorker
{
    /// <summary>
    /// Runs the work on the thread pool; the execution context of the caller flows with it.
    /// </summary>
    public static ValueTask RunOffDispatcherAsync(Func<CancellationToken, Task> action, CancellationToken ct)
        => new(Task.Run(() => action(ct), ct));

    /// <summary>
    /// Runs the action on the UI thread at background priority and waits for it.
    /// </summary>
    public static void InvokeLowPriorityOnDispatcher(Action action)
        => WpfHelper.Invoke(action, DispatcherPriority.Background);
}
