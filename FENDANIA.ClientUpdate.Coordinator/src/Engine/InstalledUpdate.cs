using System.Diagnostics;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>Waits for the client to exit and runs installers, elevated when asked.</summary>
public sealed class WindowsInstalledUpdateProcess
{
    /// <summary>True once the process has exited (or there is none), false when it still runs after the timeout.</summary>
    public async Task<bool> WaitForExitAsync(int processId, TimeSpan timeout)
    {
        if (processId <= 0)
            return true;

        try
        {
            using var process = Process.GetProcessById(processId);
            using var timeoutSource = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Runs the program to its end and returns its exit code; elevated runs ask for consent (UAC).</summary>
    public async Task<int> RunAsync(string fileName, IReadOnlyList<string> arguments, bool elevated, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = elevated };
        if (elevated)
        {
            start.Verb = "runas";
            start.Arguments = ZalnoRia.Core.WindowsCommandLineArguments.Serialize(arguments);
        }
        else
        {
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{fileName} did not start.");
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return process.ExitCode;
    }
}

/// <summary>Installs the installed edition's Windows Installer package for the machine or the user.</summary>
public sealed class InstalledUpdateTransaction(WindowsInstalledUpdateProcess process)
{
    public async Task<CoordinatorRunResult> ApplyAsync(string installer, string version, InstallScopeType scope, CancellationToken cancellationToken)
    {
        string[] arguments = scope == InstallScopeType.Machine
            ? ["/i", installer, "/qn", "/norestart", "ALLUSERS=1"]
            : ["/i", installer, "/qn", "/norestart", "ALLUSERS=2", "MSIINSTALLPERUSER=1"];
        var exitCode = await process.RunAsync("msiexec.exe", arguments, elevated: scope == InstallScopeType.Machine, cancellationToken).ConfigureAwait(false);
        return exitCode switch
        {
            0 => new(CoordinatorOutcome.Applied, version),
            3010 or 1641 => new(CoordinatorOutcome.RestartRequired, version),
            _ => new(CoordinatorOutcome.Failed, $"The installer ended with exit code {exitCode}."),
        };
    }
}

/// <summary>
/// Updates the installed edition: keeps a recovery copy of the coordinator, runs the package's
/// installer, and starts the updated client again.
/// </summary>
public sealed class InstalledCoordinatorApplier(
    InstalledUpdateTransaction transaction,
    InstallScopeType scope,
    string clientExecutable,
    string? coordinatorExecutable,
    string recoveryCoordinatorExecutable) : IClientUpdateApplier
{
    public async Task<CoordinatorRunResult> ApplyAsync(ClientUpdatePackage package, CoordinatorRunRequest request, CancellationToken cancellationToken)
    {
        var installer = package.Manifest.Files.Select(file => file.RelativePath)
            .FirstOrDefault(path => path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
        if (installer is null)
            return new(CoordinatorOutcome.Failed, "The package holds no Windows Installer package.");

        KeepRecoveryCopy();
        var result = await transaction.ApplyAsync(Path.Combine(package.StagedFolder, installer), package.Version, scope, cancellationToken).ConfigureAwait(false);
        if (result.Outcome == CoordinatorOutcome.Applied)
            ProcessPortableClientLauncher.Start(clientExecutable, request.RestartArguments);
        return result;
    }

    /// <summary>The coordinator's own files, copied where the client finds them if the update breaks it.</summary>
    private void KeepRecoveryCopy()
    {
        if (string.IsNullOrEmpty(coordinatorExecutable) || Path.GetDirectoryName(coordinatorExecutable) is not { } source)
            return;

        var destination = Path.GetDirectoryName(recoveryCoordinatorExecutable)!;
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source).Where(file => CoordinatorSlotInventory.FileNames.Contains(Path.GetFileName(file))))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
    }
}
