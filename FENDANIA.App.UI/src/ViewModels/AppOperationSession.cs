using FENDANIA.App.Models;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// One operation running on an app row; disposing it ends the operation.
/// </summary>
public sealed class AppOperationSession : IDisposable
{
    public AppOperationSession(SWStatusModel status, AppOperationKind kind)
    {
        Status = status;
        Kind = kind;
    }

    public SWStatusModel Status { get; }

    public AppOperationKind Kind { get; }

    public bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;

    /// <summary>
    /// Ends the session; a failure while ending it is logged rather than thrown.
    /// </summary>
    public static void Dispose(AppOperationSession session, ILogger logger)
    {
        try
        {
            session.Dispose();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Ending the {Kind} operation failed", session.Kind);
        }
    }
}
