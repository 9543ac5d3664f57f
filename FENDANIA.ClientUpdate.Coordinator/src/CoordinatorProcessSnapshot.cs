using System.Diagnostics;
using FENDANIA.Models.Shared;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>
/// Runs the coordinator from a disposable copy of itself so that its own folder can be replaced during an update.
/// All starts share one snapshot folder, which each new start clears before copying itself into it.
/// </summary>
public static class CoordinatorProcessSnapshot
{
	/// <summary>Internal argument marking the temporary copy.</summary>
	public const string Marker = "--temporary-snapshot";
	private const string ParentProcessId = "--snapshot-parent-pid";

	/// <summary>Starts a fresh copy and returns its exit code, or null when already inside one.</summary>
	public static async Task<int?> RelaunchIfRequiredAsync(IReadOnlyList<string> args, CoordinatorLog? log = null)
	{
		// The marker is matched without regard to case, like every other argument check in this
		// file.
		if (args.Contains(Marker, StringComparer.OrdinalIgnoreCase))
		{
			var parentIndex = args
				.Select((value, index) => (value, index))
				.FirstOrDefault(item => item.value.Equals(ParentProcessId, StringComparison.OrdinalIgnoreCase)).index;
			// An index of 0 is also the default when the option is absent, so the parent id is
			// only read when it follows some earlier argument.
			if (parentIndex > 0 && parentIndex + 1 < args.Count && int.TryParse(args[parentIndex + 1], out var parentProcessId))
			{
				try
				{
					using var parent = Process.GetProcessById(parentProcessId);
					// Waiting for the starting process to exit keeps both from running update work
					// at the same time.
					await parent.WaitForExitAsync().ConfigureAwait(false);
				}
				catch (ArgumentException)
				{
					// The previous coordinator exited before this copy reached its lifecycle work.
				}
			}
			return null;
		}
		var source = Environment.ProcessPath ?? throw new InvalidOperationException("The coordinator executable path is unavailable.");
		var installedEntry = IsInstalledEntry(args);
		var root = CoordinatorStoragePaths.GetSnapshotRoot();
		var currentFolder = FENDANIA.Models.Shared.V1.ClientUpdates.ClientUpdateCoordinatorSnapshotAuthority.GetCurrentFolder(root);
		var leasePath = FENDANIA.Models.Shared.V1.ClientUpdates.ClientUpdateCoordinatorSnapshotAuthority.GetLeasePath(root);
		// The lease covers the sweep, clear and copy, so two starts never rebuild the shared
		// folder at once.
		using var lease = FENDANIA.Models.Shared.V1.ClientUpdates.ClientUpdateCoordinatorFolder.TryAcquireLease(leasePath);
		if (lease.Status == FENDANIA.Models.Shared.V1.ClientUpdates.CoordinatorLeaseStatus.Busy)
		{
			// A second start yields here before touching the shared folder, so the overlap cannot recursively stack copies.
			log?.Write($"Information Another coordinator start holds {leasePath}; deferring this start.");
			return 12;
		}
		if (lease.Status == FENDANIA.Models.Shared.V1.ClientUpdates.CoordinatorLeaseStatus.Unavailable)
		{
			throw new IOException($"Acquiring the coordinator lease {leasePath} failed.", lease.Exception);
		}

		foreach (var entry in FENDANIA.Models.Shared.V1.ClientUpdates.ClientUpdateCoordinatorFolder.SweepLegacy(
			FENDANIA.Models.Shared.V1.ClientUpdates.ClientUpdateCoordinatorSnapshotAuthority.GetLegacyTemporaryRoot(AppVariables.AppTempFolder)))
		{
			if (entry.Result.Outcome == FENDANIA.Models.Shared.V1.ClientUpdates.CoordinatorFolderOutcome.Busy)
			{
				log?.Write($"Information A legacy coordinator folder {entry.Folder} is still in use; leaving it for a later sweep.");
			}
			else if (entry.Result.Outcome == FENDANIA.Models.Shared.V1.ClientUpdates.CoordinatorFolderOutcome.Unavailable && entry.Result.Exception is not null)
			{
				log?.WriteError(entry.Result.Exception, $"Clearing the legacy coordinator folder {entry.Folder} failed; a later start retries.");
			}
		}
		// Clearing fails as busy while the last copy still runs from this folder, which stops a
		// running copy from being overwritten.
		var clear = FENDANIA.Models.Shared.V1.ClientUpdates.ClientUpdateCoordinatorFolder.TryClear(currentFolder, canceled: false);
		if (clear.Outcome == FENDANIA.Models.Shared.V1.ClientUpdates.CoordinatorFolderOutcome.Busy)
		{
			// The previous copy still holds files open, so this start cannot copy itself and defers.
			log?.Write($"Information A coordinator is still running from {currentFolder}; deferring this start.");
			return 12;
		}
		if (clear.Outcome == FENDANIA.Models.Shared.V1.ClientUpdates.CoordinatorFolderOutcome.Unavailable)
		{
			// The shared storage is unusable, so the copy itself could not be produced; fail this attempt.
			throw new IOException($"Clearing the coordinator folder {currentFolder} failed.", clear.Exception);
		}
		Directory.CreateDirectory(currentFolder);
		// An installed start copies its whole base folder and keeps its own file name; any other
		// start copies only the executable under a fixed name.
		var snapshot = Path.Combine(currentFolder, installedEntry ? Path.GetFileName(source) : "QuickInstaller.exe");
		if (installedEntry)
		{
			CopyDirectory(AppContext.BaseDirectory, currentFolder);
		}
		else
		{
			// overwrite false relies on the clear above having emptied the folder; a leftover file
			// makes this throw.
			File.Copy(source, snapshot, overwrite: false);
		}
		var start = new ProcessStartInfo(snapshot) { UseShellExecute = false };
		foreach (var argument in args)
			start.ArgumentList.Add(argument);
		// The marker and parent id are appended after the caller's arguments, so the copy sees
		// every original option unchanged.
		start.ArgumentList.Add(Marker);
		start.ArgumentList.Add(ParentProcessId);
		start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
		using var process = Process.Start(start) ?? throw new InvalidOperationException("The coordinator copy did not start.");
		// The copy is not awaited; 0 only means it started, and its own exit code is not reported
		// back.
		return 0;
	}

	/// <summary>Whether an installed client started this pass, so that the whole folder is copied.</summary>
	internal static bool IsInstalledEntry(IReadOnlyList<string> args)
		// Both tokens must appear somewhere in the arguments, not necessarily next to each other.
		=> args.Any(value => value.Equals("Installed", StringComparison.OrdinalIgnoreCase))
			&& args.Any(value => value.Equals("--edition", StringComparison.OrdinalIgnoreCase));

	private static void CopyDirectory(string source, string destination)
	{
		foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
		{
			var relative = Path.GetRelativePath(source, file);
			// The nested coordinator folder is skipped, so the snapshot root holding this copy is
			// never copied into itself.
			if (relative.Split(Path.DirectorySeparatorChar)[0].Equals("ClientUpdateCoordinator", StringComparison.OrdinalIgnoreCase))
				continue;
			var target = Path.Combine(destination, relative);
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Copy(file, target, overwrite: false);
		}
	}
}
