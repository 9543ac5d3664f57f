using System.Diagnostics;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>Where a portable update keeps the files it replaces until it has finished.</summary>
public sealed class SystemPortableUpdateEnvironment(string? backupRoot)
{
    /// <summary>A new, empty backup folder beside the client folder (or under the given root).</summary>
    public string CreateBackupFolder(string clientFolder)
    {
        var folder = Path.Combine(backupRoot ?? Path.GetDirectoryName(Path.GetFullPath(clientFolder))!,
            $".{Path.GetFileName(Path.TrimEndingDirectorySeparator(clientFolder))}.update-backup-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }
}

/// <summary>Starts the client again after its update, with the arguments it was running with.</summary>
public sealed class ProcessPortableClientLauncher
{
    public void Launch(string clientExecutable, IReadOnlyList<string> arguments) => Start(clientExecutable, arguments);

    internal static void Start(string clientExecutable, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(clientExecutable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(clientExecutable) };
        foreach (var argument in PrivilegedProductRestartArgumentPolicy.Filter([.. arguments, "--coordinator-restarted"]))
            start.ArgumentList.Add(argument);
        Process.Start(start)?.Dispose();
    }
}

/// <summary>
/// Swaps a portable client's files for the package's as one transaction: each replaced file is
/// moved to a backup first, and on any failure the new files are removed and the old ones moved
/// back. Then the client's program (the first signed .exe at the package's top) is started.
/// </summary>
public sealed class PortableUpdateTransaction(
    SystemPortableUpdateEnvironment environment,
    ProcessPortableClientLauncher launcher,
    Action<Exception> errorReporter)
{
    public CoordinatorRunResult Apply(ClientUpdatePackage package, string clientFolder, IReadOnlyList<string> restartArguments)
    {
        var backup = environment.CreateBackupFolder(clientFolder);
        var swapped = new List<(string Target, string? Backup)>();
        try
        {
            foreach (var file in package.Manifest.Files)
            {
                if (!PrivilegedPortablePackagePolicy.TryNormalizeRelativeFilePath(file.RelativePath, out var relative))
                    throw new InvalidDataException($"The manifest path {file.RelativePath} isn't a safe relative path.");

                var target = Path.Combine(clientFolder, relative);
                string? saved = null;
                if (File.Exists(target))
                {
                    saved = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Move(target, saved);
                }

                swapped.Add((target, saved));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(package.StagedFolder, relative), target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            errorReporter(ex);
            foreach (var (target, saved) in Enumerable.Reverse(swapped))
            {
                if (File.Exists(target))
                    File.Delete(target);
                if (saved is not null)
                    File.Move(saved, target);
            }

            Directory.Delete(backup, recursive: true);
            return new(CoordinatorOutcome.Failed, ex.Message);
        }

        Directory.Delete(backup, recursive: true);
        var program = package.Manifest.Files.FirstOrDefault(file => file.RequiresAuthenticode
            && file.RelativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !file.RelativePath.Contains('/') && !file.RelativePath.Contains('\\'));
        if (program is not null)
            launcher.Launch(Path.Combine(clientFolder, program.RelativePath), restartArguments);
        return new(CoordinatorOutcome.Applied, package.Version);
    }
}

/// <summary>
/// Updates the portable edition: waits for the client to exit, checks the signatures of the files
/// that need one again right before the swap, and runs the transaction.
/// </summary>
public sealed class PortableCoordinatorApplier(
    PortableUpdateTransaction transaction,
    string packageRoot,
    AuthenticodeTrustAuthority trustAuthority,
    WindowsInstalledUpdateProcess process,
    int processId,
    TimeSpan processWaitTimeout) : IClientUpdateApplier
{
    public async Task<CoordinatorRunResult> ApplyAsync(ClientUpdatePackage package, CoordinatorRunRequest request, CancellationToken cancellationToken)
    {
        if (!await process.WaitForExitAsync(processId, processWaitTimeout).ConfigureAwait(false))
            return new(CoordinatorOutcome.Deferred, "The client did not exit.");

        foreach (var file in package.Manifest.Files.Where(file => file.RequiresAuthenticode))
        {
            if (!trustAuthority.IsTrusted(Path.Combine(package.StagedFolder, file.RelativePath), out var reason))
                return new(CoordinatorOutcome.Failed, $"{file.RelativePath}: {reason}");
        }

        return transaction.Apply(package, packageRoot, request.RestartArguments);
    }
}
