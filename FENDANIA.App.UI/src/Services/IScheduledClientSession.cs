/*
 * Scheduled client session. A caller can reserve a run for a request id and selection, getting
 * null when no reservation is made, or run it directly. RunAccepted carries a request id and an
 * int task.
 */
namespace FENDANIA.App.UI.Services;

public interface IScheduledClientSession
{
    bool IsRunning { get; }

    event Action<Guid, Task<int>>? RunAccepted;

    IScheduledClientReservation? TryReserve(
        Guid requestId,
        ScheduledUpdateSelection selection
    );

    Task<int> RunAsync(
        Guid requestId,
        ScheduledUpdateSelection selection
    );

    void RequestStop();
}
