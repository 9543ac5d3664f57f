using System.Diagnostics;
using System.Globalization;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Starts the update coordinator (QuickInstaller.UpdateCoordinator.exe beside the client) for one
/// pass and maps its exit code back to an outcome.
/// </summary>
public sealed class WindowsClientUpdateLauncher(WindowsClientUpdateLauncherOptions options) : IClientUpdateCoordinatorLauncher
{
    public const string CoordinatorFileName = "QuickInstaller.UpdateCoordinator.exe";

    public async Task<ClientUpdateLaunchResult> RunAsync(ClientUpdateLaunchRequest request, CancellationToken ct)
    {
        var start = new ProcessStartInfo(GetCoordinatorPath(request.UseRecovery)) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in BuildArguments(request, Environment.ProcessId))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The update coordinator did not start.");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return new ClientUpdateLaunchResult(ToOutcome(process.ExitCode, request.Trigger));
    }

    /// <summary>
    /// The coordinator beside the client; a repair takes the recovery copy the installed
    /// coordinator keeps under ClientUpdateCoordinator\&lt;rid&gt;\recovery, when there is one.
    /// </summary>
    private string GetCoordinatorPath(bool useRecovery)
    {
        var clientFolder = Path.GetDirectoryName(Path.GetFullPath(options.ClientExecutablePath))
            ?? throw new InvalidOperationException("The client executable has no folder.");
        var recovery = Path.Combine(clientFolder, "ClientUpdateCoordinator", System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier, "recovery", CoordinatorFileName);
        return useRecovery && File.Exists(recovery) ? recovery : Path.Combine(clientFolder, CoordinatorFileName);
    }

    /// <summary>
    /// The command line the coordinator's CoordinatorCommandLine parses, each option as its name
    /// followed by its value (the coordinator's snapshot looks for "--edition" and "Installed" as
    /// words): the installed edition names its deployment mode and install scope, the portable
    /// edition its package root.
    /// </summary>
    internal IReadOnlyList<string> BuildArguments(ClientUpdateLaunchRequest request, int clientProcessId)
    {
        List<string> arguments =
        [
            "--service-url", options.ServiceUrl.AbsoluteUri,
            "--channel", options.Channel.ToString(),
            "--edition", options.Edition.ToString(),
        ];
        if (options.Edition == ClientEdition.Installed)
        {
            if (options.DeploymentMode is { } deploymentMode)
                arguments.AddRange(["--deployment-mode", deploymentMode.ToString()]);
            if (options.InstallScope is { } installScope)
                arguments.AddRange(["--install-scope", installScope.ToString()]);
        }
        arguments.AddRange(["--rid", options.RuntimeIdentifier]);
        arguments.AddRange(["--client-version", options.ClientVersion]);
        arguments.AddRange(["--trigger", request.Trigger.ToString()]);
        arguments.AddRange(["--client-pid", clientProcessId.ToString(CultureInfo.InvariantCulture)]);
        arguments.AddRange(["--client-exe", Path.GetFullPath(options.ClientExecutablePath)]);
        if (options.Edition == ClientEdition.Portable)
            arguments.AddRange(["--package-root", options.PackageRoot]);
        foreach (var restartArgument in request.RestartArguments)
            arguments.AddRange(["--restart", restartArgument]);
        if (request.AcceptedEula is { } eula)
            arguments.AddRange(["--accepted-eula", eula.AcceptanceToken]);
        return arguments;
    }

    /// <summary>
    /// Exit codes follow CoordinatorExitCodeContract; 1 and any other code are a failure. 0 is the
    /// first coordinator process, which only started its temporary copy: the copy carries the pass
    /// on and its code is not reported back, so the launch counts as the pass handed on, staged
    /// for a check and applied for a restart, required update or repair.
    /// </summary>
    internal static ClientUpdateCoordinatorOutcome ToOutcome(int exitCode, ClientUpdateTrigger trigger)
    {
        if (exitCode == 0)
            return trigger is ClientUpdateTrigger.Restart or ClientUpdateTrigger.Required or ClientUpdateTrigger.Repair
                ? ClientUpdateCoordinatorOutcome.Applied
                : ClientUpdateCoordinatorOutcome.Staged;
        var outcome = Enum.GetValues<CoordinatorOutcome>()
            .Where(candidate => CoordinatorExitCodeContract.ToExitCode(candidate) == exitCode)
            .DefaultIfEmpty(CoordinatorOutcome.Failed)
            .First();
        // The client's outcome names the coordinator's, member for member.
        return (ClientUpdateCoordinatorOutcome)outcome;
    }
}
