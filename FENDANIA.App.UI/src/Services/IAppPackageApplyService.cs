/*
 * Defines the service that installs, copies or extracts an app package for a row view model. The
 * work is split into phases. A Prepare method builds an AppPackageApplyPreparation,
 * ResolveAdministratorAccessAsync derives an AdministratorAccessResolution from settings, and
 * ApplyPreparedAsync takes both. InstallAsync and CopyOrExtractAsync take the same inputs as the
 * matching Prepare methods but report only a bool. The same access resolution is also what
 * CreateSystemRestorePointAsync needs.
 */
using FENDANIA.App.Models;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public interface IAppPackageApplyService
{
    /// <summary>
    /// execPath may be null, unlike the installExecutable that PrepareCopyOrExtractAsync requires.
    /// </summary>
    public Task<AppPackageApplyPreparation> PrepareInstallAsync(
        IAppRowViewModel installer,
        string? execPath,
        SWInstallOptions swInstallOptions,
        CancellationToken ct);

    /// <summary>
    /// Overload that also carries the foreground operation id; the other parameters match the
    /// overload above.
    /// </summary>
    public Task<AppPackageApplyPreparation> PrepareInstallAsync(
        IAppRowViewModel installer,
        string? execPath,
        SWInstallOptions swInstallOptions,
        Guid foregroundOperationId,
        CancellationToken ct);

    public Task<AppPackageApplyPreparation> PrepareCopyOrExtractAsync(
        IAppRowViewModel installer,
        string installExecutable,
        SWInstallOptions swInstallOptions,
        CancellationToken ct);

    public Task<AdministratorAccessResolution> ResolveAdministratorAccessAsync(
        SettingsModel settings,
        CancellationToken ct);

    /// <summary>
    /// administratorAccess is a resolution obtained beforehand, for example from
    /// ResolveAdministratorAccessAsync; null when the package needs none.
    /// </summary>
    public Task<AppPackageApplyResult> ApplyPreparedAsync(
        AppPackageApplyPreparation preparation,
        AdministratorAccessResolution? administratorAccess,
        CancellationToken ct);

    public Task<bool> InstallAsync(
        IAppRowViewModel installer,
        string? execPath,
        SWInstallOptions swInstallOptions,
        CancellationToken ct);

    public Task<bool> CopyOrExtractAsync(
        IAppRowViewModel installer,
        string installExecutable,
        SWInstallOptions swInstallOptions,
        CancellationToken ct);

    /// <summary>
    /// It takes no arguments, so the batch it releases must be state held by the implementing
    /// service.
    /// </summary>
    public Task ReleaseAdministratorBatchAsync();

    public Task<PrivilegedExecutionResult> CreateSystemRestorePointAsync(
        AdministratorAccessResolution administratorAccess,
        CancellationToken ct);
}
