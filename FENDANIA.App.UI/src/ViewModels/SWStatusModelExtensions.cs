using FENDANIA.App.Models;
using FENDANIA.App.Models.ClientMessages;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// The operation axis of a row's status.
/// </summary>
public static class SWStatusModelExtensions
{
    /// <summary>
    /// Queues an operation on the row; disposing the session ends it.
    /// </summary>
    public static AppOperationSession BeginOperation(this SWStatusModel status, AppOperationKind kind)
    {
        status.SetOperation(AppOperationState.Queued);
        return new AppOperationSession(status, kind);
    }

    /// <summary>
    /// The status shown before the running operation: a pending restart, else the update verdict.
    /// </summary>
    public static SWPackageStatus GetPreviousStatus(this SWStatusModel status)
    {
        if (status.HasPendingRestart)
            return SWPackageStatus.RestartRequired;

        // The update axis alone, presented as AppStatusModel presents it.
        var updateOnly = new AppStatusModel();
        updateOnly.SetUpdate(status.UpdateState);
        return updateOnly.PresentedStatus;
    }
}
