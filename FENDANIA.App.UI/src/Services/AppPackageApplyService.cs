/*
 * Turns a downloaded catalog package into a prepared operation and then applies it. A Prepare
 * method runs on the thread pool: it checks the row's selection and finds the artifact, extracts
 * an archived installer into a staging folder when needed, and builds an OperationPlanRequest plus
 * a PreparedOperation wrapped in an AppPackageApplyPreparation. ApplyPreparedAsync owns that
 * preparation from then on. It runs each execution in order and stops at the first result that is
 * not Completed, either copying and extracting a portable package or routing an installer to the
 * user or the privileged host. Exit codes and outcomes become an AppPackageApplyResult, and
 * failures are recorded on the row's status rather than thrown. InstallAsync and
 * CopyOrExtractAsync chain prepare, optional administrator resolution and apply in one call.
 */
using System.Security.Cryptography;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.InstallPackage;
using ZalnoRia.Core.Compression;
using ZalnoRia.Core.Windows.Processes;
using FENDANIA.App.Models;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using FENDANIA.PrivilegedOperations;
using Microsoft.Extensions.Logging;
using AuthorizedInstallerKind = FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization.CatalogInstallerKind;
using AuthorizedInteraction = FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization.CatalogInstallerInteraction;
using AuthorizedOperationIdentity = FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization.CatalogInstallerOperationIdentity;
using WindowsCommandLineArguments = ZalnoRia.Core.WindowsCommandLineArguments;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Prepares and applies downloaded catalog packages: an installer (msiexec for Windows Installer packages, the
/// current-user deployment for MSIX, the file itself otherwise), or a portable copy or extraction. An installer
/// runs as the user, unless its package needs the administrator and access to the privileged host was resolved:
/// then the host runs it under a catalog-installer authorization from the service.
/// </summary>
public sealed class AppPackageApplyService : IAppPackageApplyService
{
    /// <summary>
    /// A staging folder's name is this prefix followed by a new GUID in "N" format, 32 hex digits
    /// without hyphens.
    /// </summary>
    private const string StagingPrefix = ".qi-prepared-";
    /// <summary>
    /// Used only inside the authorization callback that RunThroughHostAsync hands to the privileged
    /// client.
    /// </summary>
    private readonly ISoftwareClient _softwareClient;
    private readonly IAdministratorAccessConsentService _consent;
    /// <summary>
    /// Runs installers through the privileged host, creates restore points and releases the
    /// administrator batch.
    /// </summary>
    private readonly IPrivilegedOperationClient _privilegedClient;
    /// <summary>
    /// Starts user-level processes: msiexec for MSI packages and the artifact itself for other
    /// installers.
    /// </summary>
    private readonly IProcessService _processService;
    private readonly ICurrentUserMsixDeployment _msixDeployment;
    private readonly ILogger<AppPackageApplyService> _logger;

    public AppPackageApplyService(ISoftwareClient softwareClient, IAdministratorAccessConsentService consent,
        IPrivilegedOperationClient privilegedClient, IProcessService processService,
        ICurrentUserMsixDeployment msixDeployment, ILoggerFactory loggerFactory)
    {
        // This logger is also handed to SevenZipRepository, so extraction messages appear under
        // this service's category.
        _logger = loggerFactory.CreateLogger<AppPackageApplyService>();
        _softwareClient = softwareClient;
        _consent = consent;
        _privilegedClient = privilegedClient;
        _processService = processService;
        _msixDeployment = msixDeployment;
    }

    /// <summary>
    /// Always yields exactly one execution, of kind Installer. The preparation takes ownership of
    /// any staging folder it returns, and the staging folder is deleted if preparing fails.
    /// </summary>
    public Task<AppPackageApplyPreparation> PrepareInstallAsync(IAppRowViewModel installer, string? execPath,
        SWInstallOptions swInstallOptions, CancellationToken ct)
        => Task.Run(() =>
        {
            // Fails before any file work when the row has no installer metadata.
            SWInstaller swInstaller = installer.SoftwareInstaller
                ?? throw new InvalidOperationException("Installer metadata is unavailable.");
            // The same check runs again in ApplyPreparedAsync just before anything is executed.
            installer.ExecutionContext?.ValidateSelection(installer);
            // Throws FileNotFoundException when the downloaded file is gone, so nothing is staged
            // for a missing package.
            string artifact = GetArtifact(swInstallOptions);
            // Stays null unless the installer is extracted, so the catch below has nothing to
            // delete for a plain installer.
            AppPackageStagingBinding? staging = null;
            try
            {
                // An archive holding the installer is extracted beside it first; InstFile names the installer in it.
                string installerFile = artifact;
                if (swInstaller.InstallOptions.IsUnZip)
                {
                    // Output goes to a "files" subfolder, kept apart from the "extract" working
                    // folder that Extract creates in the same staging folder.
                    staging = CreateStaging(artifact);
                    string files = Directory.CreateDirectory(Path.Combine(staging.DirectoryPath, "files")).FullName;
                    Extract(artifact, swInstaller.InstallOptions.ExtractPath, files, swInstaller.InstallOptions.ExtractPassword,
                        staging, ct);
                    installerFile = Path.Combine(files, swInstaller.InstallOptions.InstFile ?? string.Empty);
                }

                // Extraction can take long, so cancellation is checked again before the request is
                // built.
                ct.ThrowIfCancellationRequested();
                // Built from installerFile rather than the archive, so the package type reflects
                // the extracted installer.
                var packageInfo = new InstallPackageInfo(installerFile, false);
                // Without download metadata the request falls back to a "NONE" hash, schema
                // version 0, InstallerManaged and an Inconclusive execution level.
                SWPackage? metadata = installer.ExecutionContext?.DownloadMetadata;
                // Either flag selects the User scope. That scope is passed to the install switch
                // and makes ResolvePrivilegeRequirement keep the installer with the user.
                bool isCurrentUser = swInstaller.IsCurrentUserOnly || swInstaller.InstallScope == InstallScopeType.User;
                var request = new OperationPlanRequest(
                    Guid.NewGuid(),
                    swInstaller.PackageUid,
                    installerFile,
                    metadata?.ArtifactHash ?? new ArtifactHash("NONE", string.Empty),
                    metadata?.InspectionSchemaVersion ?? 0,
                    metadata?.PrivilegeRequirement ?? PrivilegeRequirement.InstallerManaged,
                    isCurrentUser ? InstallScopeType.User : InstallScopeType.Machine,
                    metadata?.RequestedExecutionLevel ?? RequestedExecutionLevel.Inconclusive,
                    packageInfo.InstallPackageType,
                    swInstallOptions.IsUpdate ? PackageOperationIntent.Update : PackageOperationIntent.Install,
                    swInstallOptions.IsMsix ? MsixDeploymentScope.CurrentUser : MsixDeploymentScope.NotApplicable,
                    null,
                    swInstaller.PackageFamilyName,
                    RunAsCurrentUser: swInstaller.InstallOptions.RunAsCurrentUser);
                // The switch depends on silence, scope and update, so the same row can produce
                // different arguments for an install and an update.
                string arguments = swInstaller.InstallOptions.GetInstallSwitch(swInstallOptions.Silent, isCurrentUser,
                    swInstallOptions.IsUpdate);
                if (installer.ExecutionContext is { } execution)
                {
                    // Variables are expanded only when the row carries an execution context;
                    // otherwise the switch is used as written.
                    arguments = execution.ExpandVariables(arguments);
                }

                // Example: RunAsCurrentUser false, Machine scope, no MSIX and RequireAdministrator
                // give Administrator. The same request with User scope gives InteractiveUser
                // whatever was inspected.
                var operation = new PreparedOperation(request, packageInfo, ResolvePrivilegeRequirement(request));
                return new AppPackageApplyPreparation(installer, execPath, swInstallOptions,
                    [new AppPackagePreparedExecution(operation, arguments)], AppPackageApplyKind.Installer,
                    staging: staging);
            }
            catch
            {
                // No preparation owns the staging folder yet, so it must be removed here or it
                // would stay beside the artifact.
                staging?.DeleteIfTrusted();
                throw;
            }
        }, ct);

    /// <summary>
    /// The inner call returns a preparation that already owns staged files, so it is disposed if
    /// setting the id throws.
    /// </summary>
    public async Task<AppPackageApplyPreparation> PrepareInstallAsync(IAppRowViewModel installer, string? execPath,
        SWInstallOptions swInstallOptions, Guid foregroundOperationId, CancellationToken ct)
    {
        var preparation = await PrepareInstallAsync(installer, execPath, swInstallOptions, ct);
        try
        {
            preparation.SetForegroundOperationId(foregroundOperationId);
            return preparation;
        }
        catch
        {
            preparation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Always runs as the interactive user in User scope. A staging folder is created only when the
    /// recipe extracts, because 7-Zip needs a working folder there.
    /// </summary>
    public Task<AppPackageApplyPreparation> PrepareCopyOrExtractAsync(IAppRowViewModel installer,
        string installExecutable, SWInstallOptions swInstallOptions, CancellationToken ct)
        => Task.Run(() =>
        {
            SWInstaller swInstaller = installer.SoftwareInstaller
                ?? throw new InvalidOperationException("Installer metadata is unavailable.");
            installer.ExecutionContext?.ValidateSelection(installer);
            string artifact = GetArtifact(swInstallOptions);
            InstallPackageOptions options = swInstaller.InstallOptions;
            // The row sets ExtractToFolder to the app's folder under the portable apps location.
            string destination = string.IsNullOrWhiteSpace(options.ExtractToFolder)
                ? Path.Combine(swInstallOptions.Settings.ActualPortableAppsLocation,
                    swInstaller.AppDisplayName.CleanAppName()?.ReplaceIllegalFileNameChars('_') ?? string.Empty)
                : options.ExtractToFolder;
            // Extraction is chosen when the catalog says so or when the artifact itself is
            // extractable; otherwise the file is copied to ExecutablePath.
            var recipe = new PortableApplyRecipe(
                destination,
                options.IsUnZip || artifact.IsExtractable(),
                options.ExtractPath ?? string.Empty,
                options.ExtractPassword ?? string.Empty,
                Path.Combine(destination, installExecutable));
            var packageInfo = new InstallPackageInfo(artifact, false);
            // The destination is put in the request's existing-folder slot only when that folder
            // already exists.
            var request = new OperationPlanRequest(
                Guid.NewGuid(),
                swInstaller.PackageUid,
                artifact,
                installer.ExecutionContext?.DownloadMetadata?.ArtifactHash ?? new ArtifactHash("NONE", string.Empty),
                installer.ExecutionContext?.DownloadMetadata?.InspectionSchemaVersion ?? 0,
                PrivilegeRequirement.InteractiveUser,
                InstallScopeType.User,
                RequestedExecutionLevel.NotApplicable,
                packageInfo.InstallPackageType,
                swInstallOptions.IsUpdate ? PackageOperationIntent.Update : PackageOperationIntent.Install,
                MsixDeploymentScope.NotApplicable,
                Directory.Exists(destination) ? destination : null,
                null,
                RunAsCurrentUser: true,
                IsPortable: true,
                PortableDestination: destination);
            // Fixed at InteractiveUser without ResolvePrivilegeRequirement, and ApplyPreparedAsync
            // sends Portable preparations to CopyOrExtract, so this never reaches the privileged
            // host.
            var operation = new PreparedOperation(request, packageInfo, PrivilegeRequirement.InteractiveUser);
            return new AppPackageApplyPreparation(installer, installExecutable, swInstallOptions,
                [new AppPackagePreparedExecution(operation, string.Empty)], AppPackageApplyKind.Portable, recipe,
                recipe.Extract ? CreateStaging(artifact) : null);
        }, ct);

    /// <summary>
    /// Forwarded unchanged to the consent service. The result is what InstallAsync and
    /// CreateSystemRestorePointAsync pass on.
    /// </summary>
    public Task<AdministratorAccessResolution> ResolveAdministratorAccessAsync(SettingsModel settings,
        CancellationToken ct)
        => _consent.ResolveAsync(settings, ct);

    public async Task<AppPackageApplyResult> ApplyPreparedAsync(AppPackageApplyPreparation preparation,
        AdministratorAccessResolution? administratorAccess, CancellationToken ct)
    {
        // Checked before the using block, so a null argument throws without anything to dispose.
        ArgumentNullException.ThrowIfNull(preparation);
        // The preparation is owned here from now on: its staged files go when the apply ends.
        using (preparation)
        {
            IAppRowViewModel installer = preparation.Installer;
            try
            {
                // Repeats the preparation-time check, since the row may have changed between
                // preparing and applying.
                preparation.ExecutionContext?.ValidateSelection(installer);
                ct.ThrowIfCancellationRequested();
                // Starts as Completed, so a preparation with no executions completes and may still
                // delete its package file.
                var result = AppPackageApplyResult.Completed;
                foreach (var execution in preparation.Executions)
                {
                    // Portable work is synchronous file I/O and runs on the thread pool;
                    // installers are awaited directly.
                    result = preparation.Kind == AppPackageApplyKind.Portable
                        ? await Task.Run(() => CopyOrExtract(preparation, execution, ct), ct)
                        : await RunInstallerAsync(preparation, execution, administratorAccess, ct);
                    // Stops at the first UserCancelled, InstallerCancelled or Failed result, and
                    // that result is what is returned.
                    if (result != AppPackageApplyResult.Completed)
                    {
                        break;
                    }
                }

                // The downloaded package is deleted only after a full success and only when the
                // options ask for it.
                if (result == AppPackageApplyResult.Completed && preparation.InstallOptions.DeleteAfterInstall)
                {
                    preparation.InstallOptions.SoftwarePackageFile.FileSafeDelete();
                }

                _logger.LogInformation("Applying {App} ended: {Result}", installer.AppLogIdentity, result);
                return result;
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or PrivilegedHostUnavailableException
                                           or PrivilegedHostSessionFailureException))
            {
                // Cancellation and the two privileged-host exceptions skip this handler and reach
                // the caller after the preparation is disposed. Every other exception is logged,
                // stored on the row's status and turned into Failed.
                _logger.LogError(ex, "Applying {App} failed", installer.AppLogIdentity);
                installer.SWStatus.SetException(ex);
                return AppPackageApplyResult.Failed;
            }
        }
    }

    /// <summary>
    /// Returns true only for Completed; both cancellation results and Failed give false.
    /// </summary>
    public async Task<bool> InstallAsync(IAppRowViewModel installer, string? execPath,
        SWInstallOptions swInstallOptions, CancellationToken ct)
    {
        // A single install is its own foreground operation for the installer authorization.
        var preparation = await PrepareInstallAsync(installer, execPath, swInstallOptions, Guid.NewGuid(), ct);
        // Left null for user-level installs; a null access makes RunInstallerAsync run the
        // installer as the user.
        AdministratorAccessResolution? administratorAccess = null;
        try
        {
            // Consent is sought only when the resolved requirement is not InteractiveUser, so
            // user-scope installs never prompt.
            if (preparation.PrivilegeRequirement != PrivilegeRequirement.InteractiveUser)
            {
                administratorAccess = await ResolveAdministratorAccessAsync(swInstallOptions.Settings, ct);
            }
        }
        catch
        {
            // ApplyPreparedAsync has not taken ownership yet, so a failed or cancelled resolution
            // must dispose the preparation here.
            preparation.Dispose();
            throw;
        }

        return await ApplyPreparedAsync(preparation, administratorAccess, ct) == AppPackageApplyResult.Completed;
    }

    public async Task<bool> CopyOrExtractAsync(IAppRowViewModel installer, string installExecutable,
        SWInstallOptions swInstallOptions, CancellationToken ct)
    {
        var preparation = await PrepareCopyOrExtractAsync(installer, installExecutable, swInstallOptions, ct);
        // No administrator access is passed because portable preparations never reach
        // RunInstallerAsync.
        return await ApplyPreparedAsync(preparation, null, ct) == AppPackageApplyResult.Completed;
    }

    /// <summary>
    /// Delegates to the privileged client, letting the host session that served a batch of installs
    /// end.
    /// </summary>
    public Task ReleaseAdministratorBatchAsync() => _privilegedClient.ReleaseAsync();

    public Task<PrivilegedExecutionResult> CreateSystemRestorePointAsync(
        AdministratorAccessResolution administratorAccess, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(administratorAccess);
        // A declined consent reports Cancelled without contacting the host.
        if (administratorAccess.Cancelled)
        {
            return Task.FromResult(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Cancelled, null));
        }

        // A null availability counts as unsupported here, while RunInstallerAsync lets the
        // privileged client decide in that case.
        if (administratorAccess.HostAvailability?.SupportsOperation(PrivilegedOperationKind.CreateSystemRestorePoint) != true)
        {
            return Task.FromResult(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Unavailable, null,
                administratorAccess.HostAvailability?.FailureReason));
        }

        return _privilegedClient.CreateSystemRestorePointAsync(administratorAccess.HostLifetime, ct);
    }

    /// <summary>
    /// The catalog's run-as-current-user flag and a per-user scope keep the installer with the user, as the
    /// administrator would install into its own profile; otherwise the inspected requirement stands, raised to
    /// Administrator when the installer's manifest asks for it.
    /// </summary>
    internal static PrivilegeRequirement ResolvePrivilegeRequirement(OperationPlanRequest request)
        => request.RunAsCurrentUser
           || request.SelectedScope == InstallScopeType.User
           || request.MsixScope == MsixDeploymentScope.CurrentUser
            ? PrivilegeRequirement.InteractiveUser
            : request.RequestedExecutionLevel == RequestedExecutionLevel.RequireAdministrator
                ? PrivilegeRequirement.Administrator
                : request.PersistedPrivilegeRequirement;

    /// <summary>
    /// Administrator packages go to the privileged host, installer-managed ones too when the host can take them;
    /// everything else, and every package when no access was resolved, runs as the user, where the installer or
    /// Windows asks for elevation itself.
    /// </summary>
    private async Task<AppPackageApplyResult> RunInstallerAsync(AppPackageApplyPreparation preparation,
        AppPackagePreparedExecution execution, AdministratorAccessResolution? administratorAccess, CancellationToken ct)
    {
        PrivilegeRequirement requirement = execution.Operation.PrivilegeRequirement;
        // With no resolved access, even an Administrator package runs as the user and relies on
        // the installer or Windows to elevate.
        if (requirement == PrivilegeRequirement.InteractiveUser || administratorAccess is null)
        {
            return await RunAsUserAsync(preparation, execution, ct);
        }

        // The user declined consent earlier, so the installer is not run at all.
        if (administratorAccess.Cancelled)
        {
            return AppPackageApplyResult.UserCancelled;
        }

        // An unknown availability (null) is left to the privileged client to find out.
        if (administratorAccess.HostAvailability is { } availability
            && !availability.SupportsOperation(PrivilegedOperationKind.InstallCatalogUpdate))
        {
            // Only Administrator packages throw here, and the exception passes through
            // ApplyPreparedAsync's filter. Any other requirement falls back to running as the
            // user.
            return requirement == PrivilegeRequirement.Administrator
                ? throw new PrivilegedHostUnavailableException(availability)
                : await RunAsUserAsync(preparation, execution, ct);
        }

        return await RunThroughHostAsync(preparation, execution, administratorAccess, ct);
    }

    private async Task<AppPackageApplyResult> RunAsUserAsync(AppPackageApplyPreparation preparation,
        AppPackagePreparedExecution execution, CancellationToken ct)
    {
        OperationPlanRequest request = execution.Operation.Request;
        string file = request.ArtifactPath;
        switch (execution.Operation.PackageInfo.InstallPackageType)
        {
            // The update path is used only for an Update intent with a known package family name;
            // otherwise the package is installed.
            case InstallPackageType.Msix:
                bool deployed = request.Intent == PackageOperationIntent.Update
                                && !string.IsNullOrWhiteSpace(request.PackageFamilyName)
                    ? await _msixDeployment.UpdateAsync(file, request.PackageFamilyName, ct)
                    : await _msixDeployment.InstallAsync(file, ct);
                return deployed
                    ? AppPackageApplyResult.Completed
                    : Fail(preparation, "The MSIX package was not deployed.");
            case InstallPackageType.Msi:
                // Example: arguments "/qn /norestart" become ["/i", file, "/qn", "/norestart"] and
                // are serialized back with Windows quoting, so a file path with spaces stays one
                // argument.
                string arguments = WindowsCommandLineArguments.Serialize(
                    ["/i", file, .. WindowsCommandLineArguments.Parse(execution.Arguments)]);
                return ToApplyResult(preparation, await _processService.RunAsync(new ProcessRequest
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    Arguments = arguments,
                    RunAs = ProcessIdentity.InteractiveUser,
                }, ct));
            // Any other type runs the artifact itself, with its own folder as the working
            // directory.
            default:
                return ToApplyResult(preparation, await _processService.RunAsync(new ProcessRequest
                {
                    FileName = file,
                    Arguments = execution.Arguments,
                    WorkingDirectory = Path.GetDirectoryName(file),
                    RunAs = ProcessIdentity.InteractiveUser,
                }, ct));
        }
    }

    private async Task<AppPackageApplyResult> RunThroughHostAsync(AppPackageApplyPreparation preparation,
        AppPackagePreparedExecution execution, AdministratorAccessResolution administratorAccess, CancellationToken ct)
    {
        OperationPlanRequest request = execution.Operation.Request;
        byte[] artifactSha256;
        // The hash is taken from the file on disk at this moment and sent with the authorization
        // request.
        await using (var stream = File.OpenRead(request.ArtifactPath))
        {
            artifactSha256 = await SHA256.HashDataAsync(stream, ct);
        }

        IReadOnlyList<string> arguments = WindowsCommandLineArguments.Parse(execution.Arguments);
        // Built once. The callback copies it with the session id the privileged client supplies,
        // so each session gets its own authorization.
        var authorizationRequest = new CatalogInstallerAuthorizationRequest(
            preparation.ForegroundOperationId,
            Guid.Empty,
            artifactSha256,
            execution.Operation.PackageInfo.InstallPackageType == InstallPackageType.Msi
                ? AuthorizedInstallerKind.Msi
                : AuthorizedInstallerKind.Executable,
            request.Intent == PackageOperationIntent.Update
                ? AuthorizedOperationIdentity.Update
                : AuthorizedOperationIdentity.Install,
            preparation.InstallOptions.Silent ? AuthorizedInteraction.Silent : AuthorizedInteraction.Interactive,
            arguments,
            request.SelectedScope);
        // The privileged client calls the callback with a session id. The authorization it returns
        // is also stored on the preparation.
        var spec = new CatalogInstallerExecutionSpec(
            request.PackageUid,
            request.ArtifactPath,
            request.ExpectedArtifactHash,
            preparation.InstallOptions.DownloadLocation,
            arguments,
            request.SelectedScope,
            administratorAccess.HostLifetime,
            async (privilegedSessionId, token) =>
            {
                var authorization = await _softwareClient.GetCatalogInstallerAuthorizationAsync(request.PackageUid,
                    authorizationRequest with { PrivilegedSessionId = privilegedSessionId }, token);
                preparation.SetCatalogInstallerAuthorization(authorization);
                return authorization;
            });
        PrivilegedExecutionResult result = await _privilegedClient.ExecuteCatalogInstallerAsync(spec, ct);
        // A success with no exit code counts as 0, and declined elevation counts as a user cancel
        // like Cancelled. Any other outcome fails with the host's error, or with a message naming
        // the outcome when no error is given.
        return result.Outcome switch
        {
            PrivilegedExecutionOutcome.Succeeded => ToApplyResult(preparation, result.ExitCode ?? 0),
            PrivilegedExecutionOutcome.Cancelled or PrivilegedExecutionOutcome.ElevationDeclined
                => AppPackageApplyResult.UserCancelled,
            _ => Fail(preparation, result.Error ?? $"The privileged helper ended the installer with {result.Outcome}."),
        };
    }

    private AppPackageApplyResult CopyOrExtract(AppPackageApplyPreparation preparation,
        AppPackagePreparedExecution execution, CancellationToken ct)
    {
        // Only PrepareCopyOrExtractAsync creates a recipe, so a Portable preparation built
        // elsewhere without one fails here.
        PortableApplyRecipe recipe = preparation.PortableRecipe
            ?? throw new InvalidOperationException("The portable package has no recipe.");
        string artifact = execution.Operation.Request.ArtifactPath;
        // Creates the destination before either branch, so extraction and copying both have a
        // target.
        Directory.CreateDirectory(recipe.Destination);
        if (recipe.Extract)
        {
            // PrepareCopyOrExtractAsync creates a staging folder whenever Extract is true, so
            // Staging is set on this path.
            Extract(artifact, recipe.ExtractPath, recipe.Destination, recipe.ExtractPassword, preparation.Staging!, ct);
        }
        else
        {
            // ExecutablePath may name a subfolder of the destination, so its own folder is created
            // before copying.
            Directory.CreateDirectory(Path.GetDirectoryName(recipe.ExecutablePath)!);
            // Overwrites an existing executable, so an update replaces the previous copy.
            File.Copy(artifact, recipe.ExecutablePath, overwrite: true);
        }

        return AppPackageApplyResult.Completed;
    }

    /// <summary>
    /// Extracts through 7-Zip, whose working folder lies in the staging folder, so it goes with the preparation.
    /// </summary>
    private void Extract(string archive, string? extractPath, string destination, string? password,
        AppPackageStagingBinding staging, CancellationToken ct)
    {
        // The working folder is separate from the "files" output folder that PrepareInstallAsync
        // uses in the same staging folder.
        string temp = Directory.CreateDirectory(Path.Combine(staging.DirectoryPath, "extract")).FullName;
        // A null extract path becomes empty, and an empty password becomes null, so 7-Zip gets no
        // password.
        new SevenZipRepository(_logger, temp).ExtractToDirectory(archive, extractPath ?? string.Empty, destination,
            string.IsNullOrEmpty(password) ? null : password, ct);
    }

    /// <summary>
    /// The exit code is judged by the installer's catalog codes: valid codes and the reboot code complete it, the
    /// cancel codes end it as cancelled by the installer.
    /// </summary>
    private AppPackageApplyResult ToApplyResult(AppPackageApplyPreparation preparation, ProcessResult process)
        => process.Outcome switch
        {
            ProcessOutcome.Exited => ToApplyResult(preparation, process.ExitCode ?? 0),
            ProcessOutcome.ElevationDeclined => AppPackageApplyResult.UserCancelled,
            _ => Fail(preparation, $"The installer could not be run ({process.Outcome})."),
        };

    private AppPackageApplyResult ToApplyResult(AppPackageApplyPreparation preparation, int exitCode)
    {
        // The code is stored on the installer first, and then the validity, reboot and cancel
        // checks are read from it. The stored code stays on the row whatever the result.
        SWInstaller swInstaller = preparation.Installer.SoftwareInstaller!;
        swInstaller.InstallExitCode = exitCode;
        if (swInstaller.IsValidExitCode || swInstaller.IsRebootRequired)
        {
            return AppPackageApplyResult.Completed;
        }

        return swInstaller.IsCancelled
            ? AppPackageApplyResult.InstallerCancelled
            : Fail(preparation, $"The installer ended with exit code {exitCode}.");
    }

    /// <summary>
    /// Never throws: the failure reaches the caller as Failed, with the message logged and set on
    /// the row's status.
    /// </summary>
    private AppPackageApplyResult Fail(AppPackageApplyPreparation preparation, string message)
    {
        var exception = new InvalidOperationException(message);
        _logger.LogWarning("Applying {App} failed: {Message}", preparation.Installer.AppLogIdentity, message);
        preparation.Installer.SWStatus.SetException(exception);
        return AppPackageApplyResult.Failed;
    }

    private static string GetArtifact(SWInstallOptions swInstallOptions)
    {
        // A relative package path is resolved against the current directory before the existence
        // check.
        string artifact = Path.GetFullPath(swInstallOptions.SoftwarePackageFile);
        return File.Exists(artifact)
            ? artifact
            : throw new FileNotFoundException("The downloaded package is missing.", artifact);
    }

    /// <summary>
    /// The staging folder sits beside the artifact, named so that only it is ever deleted with the preparation.
    /// </summary>
    private static AppPackageStagingBinding CreateStaging(string artifact)
    {
        // Example: artifact "C:\Downloads\app.zip" gives "C:\Downloads\" followed by the prefix
        // and 32 hex digits. A new GUID each time keeps two preparations of the same artifact
        // apart.
        string directory = Path.Combine(Path.GetDirectoryName(artifact)!, StagingPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return new AppPackageStagingBinding(artifact, directory);
    }
}
