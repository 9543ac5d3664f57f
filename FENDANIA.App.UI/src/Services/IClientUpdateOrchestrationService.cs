/*
 * Orchestrates client updates through entry points for startup, timer ticks, manual checks, repair
 * and restart-to-update. Events report staging, the progress of interactive checks, and the start
 * and completion of apply. Both staging events carry a string.
 */
namespace FENDANIA.App.UI.Services;

public interface IClientUpdateOrchestrationService
{
    event EventHandler<string>? UpdateStaged;

    event EventHandler<string>? InteractiveUpdateStaged;

    event EventHandler? InteractiveCheckStarted;

    event EventHandler? InteractiveNoUpdate;

    event EventHandler? InteractiveFailure;

    event EventHandler? ApplyStarting;

    event EventHandler<ClientUpdateApplyCompletedEventArgs>? ApplyCompleted;

    Task StartupAsync(CancellationToken ct);

    Task TimerTickAsync(CancellationToken ct);

    Task ManualAsync(CancellationToken ct);

    Task RestartToUpdateAsync(
        IReadOnlyList<string> restartArguments,
        CancellationToken ct
    );

    /// <summary>
    /// The only synchronous entry point; it takes the same restart argument list as
    /// RestartToUpdateAsync but no cancellation token.
    /// </summary>
    void RequestRequired(IReadOnlyList<string> restartArguments);

    Task RepairAsync(CancellationToken ct);
}
