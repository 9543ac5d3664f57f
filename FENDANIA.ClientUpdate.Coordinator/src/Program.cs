/*
 * Runs one client update pass and turns its outcome into a process exit code. It first lets the
 * snapshot helper relaunch the coordinator from a copy, and work continues only inside that copy.
 * It then builds a per-target state folder, takes an exclusive lock file there and composes the
 * policy source, package store, verifier and edition-specific applier. After the run it records
 * lifecycle diagnostics and may stage recovery files. Any exception is logged and yields exit code
 * 1.
 */
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
using FENDANIA.ClientUpdate.Coordinator;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>
/// Provides the module's application entry point and host composition logic.
/// </summary>
public static class Program
{
	/// <summary>Runs one client update pass and returns its exit code.</summary>
	public static async Task<int> Main(string[] args)
	{
		var log = new CoordinatorLog(CoordinatorStoragePaths.GetDefaultLogPath());
		// Starts as null so that the catch block can still write a diagnostic when Parse throws;
		// CreateLifecycleDiagnostic reads it with null-conditional access.
		CoordinatorCommandLine? options = null;
		var coordinatorVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
		try
		{
			options = CoordinatorCommandLine.Parse(args);
			// A null result means this process is already the snapshot copy and continues. Any
			// value ends this process with that code: 0 after starting the copy, or 12 when
			// another start holds the shared folder.
			var snapshotExitCode = await CoordinatorProcessSnapshot.RelaunchIfRequiredAsync(args, log).ConfigureAwait(false);
			if (snapshotExitCode.HasValue)
				return snapshotExitCode.Value;
			log.WriteLifecycle(CreateLifecycleDiagnostic(CoordinatorLifecyclePhase.ProcessStarted, options, coordinatorVersion));
			// Requests made through this client get no HttpClient timeout.
			using var httpClient = new HttpClient { BaseAddress = options.ServiceUrl, Timeout = Timeout.InfiniteTimeSpan };
			// Portable targets get a separate state folder and lock per package folder through a
			// path hash, while every Installed target for the same channel, deployment mode and
			// runtime shares the single "Installed" folder.
			string[] packageSegments =
			[
				CoordinatorStoragePaths.GetClientUpdatesRoot(),
				options.Channel.ToString(),
				options.Edition.ToString(),
				options.DeploymentMode?.ToString() ?? "Portable",
				options.RuntimeIdentifier,
				options.Edition == ClientEdition.Portable ? PackageRootIdentity(options.PackageRoot!) : "Installed",
			];
			var packageRoot = Path.Combine(packageSegments);
			Directory.CreateDirectory(packageRoot);
			// The lock stays held until Main returns, because the using scope spans the whole
			// pass; a concurrent pass on the same folder gets null and defers with code 12.
			using var operationLock = TryAcquirePackageLock(Path.Combine(packageRoot, "operation.lock"));
			if (operationLock is null)
			{
				log.WriteLifecycle(CreateLifecycleDiagnostic(
					CoordinatorLifecyclePhase.Completed,
					options,
					coordinatorVersion,
					outcome: CoordinatorOutcome.Deferred,
					exitCode: 12));
				return 12;
			}
			log.WriteLifecycle(CreateLifecycleDiagnostic(CoordinatorLifecyclePhase.LockAcquired, options, coordinatorVersion));
			var store = new FileClientUpdatePackageStore(httpClient, packageRoot);
			// Installed requires an install scope and recovers through a coordinator executable
			// under the client's own folder. Portable requires --package-root and waits up to 30
			// seconds for the client process.
			IClientUpdateApplier applier = options.Edition switch
			{
				ClientEdition.Installed => new InstalledCoordinatorApplier(
					new InstalledUpdateTransaction(new WindowsInstalledUpdateProcess()),
					options.InstallScope ?? throw new InvalidOperationException("Installed self-update requires an install scope."),
					options.ClientExecutablePath,
					Environment.ProcessPath,
					Path.Combine(Path.GetDirectoryName(options.ClientExecutablePath)!, "ClientUpdateCoordinator", RuntimeInformation.RuntimeIdentifier, "recovery", "QuickInstaller.UpdateCoordinator.exe")),
				ClientEdition.Portable => new PortableCoordinatorApplier(
					new PortableUpdateTransaction(
						new SystemPortableUpdateEnvironment(null),
						new ProcessPortableClientLauncher(),
						error => log.WriteError(error, "Applying the Portable update failed.")),
					options.PackageRoot ?? throw new ArgumentException("Portable update requires --package-root."),
					AuthenticodeTrustAuthority.Create(),
					new WindowsInstalledUpdateProcess(),
					processId: options.ClientProcessId,
					processWaitTimeout: TimeSpan.FromSeconds(30)),
				_ => throw new InvalidOperationException("The client edition is not supported."),
			};
			var coordinator = new ClientUpdateCoordinator(
				new HttpClientUpdatePolicySource(httpClient),
				store,
				new Sha256AuthenticodePackageVerifier(AuthenticodeTrustAuthority.Create()),
				applier,
				refreshTargetFailureReporter: error =>
				{
					log.WriteError(error, "Refreshing the final client update target failed.");
					log.WriteLifecycle(CreateLifecycleDiagnostic(
						CoordinatorLifecyclePhase.Recovery,
						options,
						coordinatorVersion,
						exceptionKind: CoordinatorFailureKindExtensions.From(error)));
				});
			var request = new CoordinatorRunRequest(
				options.Trigger,
				new ClientUpdateCheckRequest(
					options.ClientVersion,
					options.Channel,
					options.Edition,
					options.RuntimeIdentifier,
					CoordinatorContractVersion: 1,
					options.DeploymentMode),
				options.RestartArguments,
				options.AcceptedEula);
			// CancellationToken.None means the pass cannot be cancelled from here.
			var outcome = await coordinator.RunAsync(request, CancellationToken.None).ConfigureAwait(false);
			// Detail is recorded as the pending version only when it parses as a Version, and as
			// failure detail only for a Failed outcome.
			log.WriteLifecycle(CreateLifecycleDiagnostic(
				CoordinatorLifecyclePhase.Completed,
				options,
				coordinatorVersion,
				pendingVersion: Version.TryParse(outcome.Detail, out _) ? outcome.Detail : null,
				outcome: outcome.Outcome,
				exitCode: CoordinatorExitCodeContract.ToExitCode(outcome.Outcome),
				detail: outcome.Outcome == CoordinatorOutcome.Failed ? outcome.Detail : null));
			// At this point Environment.ProcessPath is the snapshot copy, because the relaunch
			// only returns null inside that copy.
			StagePendingRecoveryIfRequired(outcome.Outcome, options, packageRoot, Environment.ProcessPath);
			return CoordinatorExitCodeContract.ToExitCode(outcome.Outcome);
		}
		catch (Exception error)
		{
			log.WriteError(error, "Client update coordinator failed.");
			log.WriteLifecycle(CreateLifecycleDiagnostic(
				CoordinatorLifecyclePhase.Failure,
				options,
				coordinatorVersion,
				exceptionKind: CoordinatorFailureKindExtensions.From(error),
				exitCode: 1));
			return 1;
		}
	}

	private static CoordinatorLifecycleDiagnostic CreateLifecycleDiagnostic(
		CoordinatorLifecyclePhase phase,
		CoordinatorCommandLine? options,
		string coordinatorVersion,
		string? pendingVersion = null,
		CoordinatorOutcome? outcome = null,
		CoordinatorFailureKind? exceptionKind = null,
		int? exitCode = null,
		string? detail = null) =>
		new(
			phase,
			coordinatorVersion,
			Environment.ProcessId,
			options?.ClientProcessId,
			options?.ClientVersion,
			pendingVersion,
			options?.Trigger,
			options?.InstallScope,
			outcome,
			exceptionKind,
			exitCode,
			detail);

	/// <summary>Copies the coordinator's own files into the pending-recovery folder after a machine-wide installed update that requires a restart.</summary>
	internal static void StagePendingRecoveryIfRequired(
		CoordinatorOutcome outcome,
		CoordinatorCommandLine options,
		string stateRoot,
		string? coordinatorSnapshot)
	{
		// Staging happens only for a RestartRequired outcome of a machine-scope Installed update
		// with a known executable path; all other cases return without touching the disk.
		if (outcome != CoordinatorOutcome.RestartRequired
			|| options.Edition != ClientEdition.Installed
			|| options.InstallScope != InstallScopeType.Machine
			|| string.IsNullOrWhiteSpace(coordinatorSnapshot))
			return;
		Directory.CreateDirectory(stateRoot);
		var snapshotSource = Path.GetDirectoryName(coordinatorSnapshot)!;
		var destination = Path.Combine(stateRoot, "pending-recovery");
		Directory.CreateDirectory(destination);
		// Only top-level files whose names appear in the slot inventory are copied, and they
		// overwrite any copies staged earlier.
		foreach (var source in Directory.EnumerateFiles(snapshotSource))
		{
			var name = Path.GetFileName(source);
			if (CoordinatorSlotInventory.FileNames.Contains(name))
				File.Copy(source, Path.Combine(destination, name), overwrite: true);
		}
	}

	/// <summary>Holds an exclusive filesystem lock for one package root and update operation.</summary>
	private static FileStream? TryAcquirePackageLock(string path)
	{
		try
		{
			// OpenOrCreate creates the file on first use. FileShare.None makes any second open
			// fail with IOException, which is reported as null.
			return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// The full path is normalised by trimming trailing separators and upper-casing, so
	/// "C:\Apps\X\" and "c:\apps\x" hash alike. The folder name is the first 24 hex characters,
	/// which is 12 bytes of the SHA-256 digest.
	/// </summary>
	private static string PackageRootIdentity(string packageRoot) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant()))).Substring(0, 24);
}
