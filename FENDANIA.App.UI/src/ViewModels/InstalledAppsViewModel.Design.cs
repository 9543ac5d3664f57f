/*
 * Supplies an installed-apps view model in which every operation does nothing. Scans and
 * reconciliation complete at once, installs and uninstalls report failure, and preparing an update
 * faults with NotSupportedException. Settings and repository properties keep their default values.
 * It satisfies both the shared update base class and IInstalledAppsViewModel, so it can be bound
 * wherever the full model is expected.
 */
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Services;

using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.ViewModels
{
    public class DesignInstalledAppsViewModel : UpdateAppsViewModelBase<InstalledAppViewModel>, IInstalledAppsViewModel
    {
        protected override void GetViewSettings() { }

        public override Task OnScanAppsAsync(CancellationToken ct)
            => Task.CompletedTask;

        /// <summary>
        /// These get-only auto-properties have no initializer, so they stay at their defaults:
        /// UseLocalCache and HideRelatedApps are false, and CachedAppsFilePath is null.
        /// </summary>
        public override bool UseLocalCache { get; }

        public override string? CachedAppsFilePath { get; }

        protected override void OnGotLocalApps() { }

        public override bool HideRelatedApps { get; }

        public override DateTime? LastUpdateCheck { get; set; }

        public override bool IsMonitoringEnabled { get; set; }

        public IInstalledAppsRepository? Repository => null;

        public InstalledAppsViewSettings? ViewSettings { get; }

        /// <summary>
        /// The explicit interface members forward to the public ones, so callers using
        /// IInstalledAppsViewModel also get null.
        /// </summary>
        IInstalledAppsRepository? IInstalledAppsViewModel.Repository => Repository;
        InstalledAppsViewSettings? IInstalledAppsViewModel.ViewSettings => ViewSettings;

        public Task ScanAppsBackgroundAsync(CancellationToken ct)
            => Task.CompletedTask;

        public void GetDirSizesAsync(
            IReadOnlyList<InstalledAppViewModel>? appList = null,
            CancellationToken ct = default) { }

        protected override Task<bool> InstallAsync(
            InstalledAppViewModel appViewModel,
            bool silent,
            CancellationToken ct)
            => Task.FromResult(false);

        /// <summary>
        /// Returns a faulted task rather than throwing, so the NotSupportedException only surfaces
        /// when the caller awaits the result.
        /// </summary>
        protected override Task<AppPackageApplyPreparation> PrepareUpdateInstallAsync(
            InstalledAppViewModel app,
            bool silent,
            Guid foregroundOperationId,
            CancellationToken ct)
            => Task.FromException<AppPackageApplyPreparation>(new NotSupportedException(
                "Design-time updates cannot prepare packages."));

        protected override Task<AppPackageApplyResult> ApplyPreparedUpdateInstallAsync(
            InstalledAppViewModel app,
            AppPackageApplyPreparation preparation,
            AdministratorAccessResolution administratorAccess,
            CancellationToken ct)
        {
            // Takes ownership of the preparation it receives and disposes it before reporting
            // Failed, since nothing is applied.
            preparation.Dispose();
            return Task.FromResult(AppPackageApplyResult.Failed);
        }

        /// <summary>
        /// Every uninstall, batch or single, reports FailedOrUnverified without reading its
        /// arguments.
        /// </summary>
        protected override Task<AppRemovalResult> UninstallAppAsync(
            InstalledAppViewModel app,
            UninstallMode uninstallMode,
            string? optionId,
            AppOperationSession operation,
            AdministratorAccessResolution administratorAccess,
            bool isBatch,
            CancellationToken cancellationToken)
            => Task.FromResult(AppRemovalResult.FailedOrUnverified);
        public Task RequestReconcileAsync() => Task.CompletedTask;

        public Task ReconcileChangedRegistryKeysAsync(
            IReadOnlyList<string> keys,
            CancellationToken cancellationToken)
            => Task.CompletedTask;

        public Task<bool> ReconcileSourceAbsentRowsAsync(
            CancellationToken cancellationToken)
            => Task.FromResult(false);

        /// <summary>
        /// Hands back one shared instance whose DisposeAsync completes synchronously, so deferring
        /// changes allocates nothing and releasing the deferral has no effect.
        /// </summary>
        public override ValueTask<IAsyncDisposable> DeferChangesAsync(
            AppMutationReason reason, CancellationToken cancellationToken)
            => ValueTask.FromResult<IAsyncDisposable>(NoopAsyncDisposable.Instance);

        private sealed class NoopAsyncDisposable : IAsyncDisposable
        {
            public static NoopAsyncDisposable Instance { get; } = new();

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }

        /// <summary>
        /// Both add hooks ignore their input, so no apps or updates are ever added to the lists.
        /// </summary>
        protected override void AddNewApp(IList appModels, InstalledAppViewModel appModel){}

        protected override void AddNewUpdates(List<InstalledAppViewModel> appsList){}
    }
}
