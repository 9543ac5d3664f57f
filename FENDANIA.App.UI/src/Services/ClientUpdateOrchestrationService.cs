using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Runs the client's self-update: asks the service for the client-update policy (the route the
/// coordinator asks too), has the update's licence accepted, and hands the pass to the
/// coordinator. Checks (startup, timer, manual) stage the update; a restart, a required update or
/// a repair applies it, after which the client exits so the coordinator can replace and restart
/// it. One pass runs at a time. requestClientExit ends this client (the host shuts the
/// application down).
/// </summary>
public sealed class ClientUpdateOrchestrationService(
    WindowsClientUpdateLauncherOptions options,
    ISoftwareClient softwareClient,
    IClientUpdateCoordinatorLauncher launcher,
    IEulaAcceptanceService eulaAcceptance,
    ILogger<ClientUpdateOrchestrationService> logger,
    Action requestClientExit) : IClientUpdateOrchestrationService
{
    private readonly SemaphoreSlim _pass = new(1, 1);

    public event EventHandler<string>? UpdateStaged;

    public event EventHandler<string>? InteractiveUpdateStaged;

    public event EventHandler? InteractiveCheckStarted;

    public event EventHandler? InteractiveNoUpdate;

    public event EventHandler? InteractiveFailure;

    public event EventHandler? ApplyStarting;

    public event EventHandler<ClientUpdateApplyCompletedEventArgs>? ApplyCompleted;

    public Task StartupAsync(CancellationToken ct) => CheckAsync(ClientUpdateTrigger.Startup, false, ct);

    public Task TimerTickAsync(CancellationToken ct) => CheckAsync(ClientUpdateTrigger.Timer, false, ct);

    public Task ManualAsync(CancellationToken ct) => CheckAsync(ClientUpdateTrigger.Manual, true, ct);

    public Task RestartToUpdateAsync(IReadOnlyList<string> restartArguments, CancellationToken ct) =>
        ApplyAsync(ClientUpdateTrigger.Restart, restartArguments, false, ct);

    /// <summary>The service refused this client version: the required update starts in the background.</summary>
    public void RequestRequired(IReadOnlyList<string> restartArguments) =>
        _ = ApplyAsync(ClientUpdateTrigger.Required, restartArguments, false, CancellationToken.None);

    public Task RepairAsync(CancellationToken ct) => ApplyAsync(ClientUpdateTrigger.Repair, [], true, ct);

    /// <summary>
    /// A check reports to the user only when they asked for it. A licence not yet accepted is asked
    /// for then; otherwise the update is offered and its licence asked for on the restart.
    /// </summary>
    private async Task CheckAsync(ClientUpdateTrigger trigger, bool interactive, CancellationToken ct)
    {
        await _pass.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (interactive) InteractiveCheckStarted?.Invoke(this, EventArgs.Empty);
            var policy = await softwareClient.CheckClientUpdateAsync(CreateCheckRequest(), ct).ConfigureAwait(false);
            if (!IsNewer(policy))
            {
                if (interactive) InteractiveNoUpdate?.Invoke(this, EventArgs.Empty);
                return;
            }

            var eula = policy.Artifact.Manifest.Eula;
            if (!await IsEulaAcceptedAsync(eula, interactive, ct).ConfigureAwait(false))
            {
                // Declined or not yet asked, the update stays offered; its licence is asked again on the restart.
                (interactive ? InteractiveUpdateStaged : UpdateStaged)?.Invoke(this, policy.LatestVersion);
                return;
            }

            var result = await launcher.RunAsync(new ClientUpdateLaunchRequest(trigger, false, [], eula.RequiresAcceptance ? eula : null), ct).ConfigureAwait(false);
            logger.LogInformation(QuickInstallerEventIds.SelfUpdate, "Client update {Trigger} pass for {Version} ended {Outcome}.", trigger, policy.LatestVersion, result.Outcome);
            switch (result.Outcome)
            {
                case ClientUpdateCoordinatorOutcome.Staged:
                    (interactive ? InteractiveUpdateStaged : UpdateStaged)?.Invoke(this, policy.LatestVersion);
                    break;
                case ClientUpdateCoordinatorOutcome.NoUpdate:
                    if (interactive) InteractiveNoUpdate?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    if (interactive) InteractiveFailure?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
        catch (Exception exception)
        {
            OccurrenceLogger.TryLogOccurrence(logger, FailureOccurrence.For(exception), LogLevel.Warning, QuickInstallerEventIds.SelfUpdate, exception, "Client update {Trigger} check failed.", trigger);
            if (interactive) InteractiveFailure?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _pass.Release();
        }
    }

    /// <summary>
    /// ApplyCompleted always follows ApplyStarting: with no newer release NoUpdate, with the licence
    /// declined AcceptanceRequired, and null when the pass failed before an outcome. Once the
    /// coordinator has the update applied, the client exits.
    /// </summary>
    private async Task ApplyAsync(ClientUpdateTrigger trigger, IReadOnlyList<string> restartArguments, bool useRecovery, CancellationToken ct)
    {
        await _pass.WaitAsync(ct).ConfigureAwait(false);
        ClientUpdateCoordinatorOutcome? outcome = null;
        try
        {
            ApplyStarting?.Invoke(this, EventArgs.Empty);
            var policy = await softwareClient.CheckClientUpdateAsync(CreateCheckRequest(), ct).ConfigureAwait(false);
            if (!IsNewer(policy))
            {
                outcome = ClientUpdateCoordinatorOutcome.NoUpdate;
            }
            else
            {
                var eula = policy.Artifact.Manifest.Eula;
                outcome = await IsEulaAcceptedAsync(eula, true, ct).ConfigureAwait(false)
                    ? (await launcher.RunAsync(new ClientUpdateLaunchRequest(trigger, useRecovery, restartArguments, eula.RequiresAcceptance ? eula : null), ct).ConfigureAwait(false)).Outcome
                    : ClientUpdateCoordinatorOutcome.AcceptanceRequired;
            }
            logger.LogInformation(QuickInstallerEventIds.SelfUpdate, "Client update {Trigger} pass for {Version} ended {Outcome}.", trigger, policy.LatestVersion, outcome);
        }
        catch (Exception exception)
        {
            OccurrenceLogger.TryLogOccurrence(logger, FailureOccurrence.For(exception), LogLevel.Error, QuickInstallerEventIds.SelfUpdate, exception, "Client update {Trigger} pass failed.", trigger);
        }
        finally
        {
            _pass.Release();
        }

        ApplyCompleted?.Invoke(this, new ClientUpdateApplyCompletedEventArgs(outcome));
        if (outcome == ClientUpdateCoordinatorOutcome.Applied)
            requestClientExit();
    }

    /// <summary>The licence counts as accepted when it asks for no acceptance, was accepted before, or is accepted now.</summary>
    private async Task<bool> IsEulaAcceptedAsync(ClientEulaDisclosure eula, bool mayAsk, CancellationToken ct) =>
        !eula.RequiresAcceptance
        || eulaAcceptance.IsAccepted(eula)
        || mayAsk && await eulaAcceptance.ConfirmAsync(eula, true, ct).ConfigureAwait(false);

    private ClientUpdateCheckRequest CreateCheckRequest() => new(
        options.ClientVersion,
        options.Channel,
        options.Edition,
        options.RuntimeIdentifier,
        ClientBuildIdentity.CoordinatorContractVersion,
        options.DeploymentMode);

    /// <summary>Newer by version, as the coordinator decides it.</summary>
    private bool IsNewer(ClientUpdatePolicyResponse policy) =>
        policy.IsUpdateAvailable
        && Version.TryParse(policy.LatestVersion, out var latest)
        && Version.TryParse(options.ClientVersion, out var current)
        && latest > current;
}
