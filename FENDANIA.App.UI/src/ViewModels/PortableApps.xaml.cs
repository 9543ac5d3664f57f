/*
 * Implements the portable apps view model contract with members that do no real work. Deferring
 * changes hands back a shared disposable that does nothing, and scanning completes at once.
 * Installing reports false, uninstalling reports FailedOrUnverified, preparing an update yields a
 * faulted task, and applying one disposes the preparation and reports Failed. The constructor
 * passes all its services straight to UpdateAppsViewModelBase, and the base hooks are overridden
 * with empty bodies.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.WPF;
using ZalnoRia.InstalledApps;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using FENDANIA.App;
using FENDANIA.App.Models;
using FENDANIA.Downloader;
using FENDANIA.IconPacks;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace FENDANIA.App.UI.ViewModels
{
    public class DesignPortableAppsViewModel : UpdateAppsViewModelBase<PortableAppViewModel>, IPortableAppsViewModel
    {
        /// <summary>
        /// One shared instance is enough because DisposeAsync does nothing and the class holds no
        /// state.
        /// </summary>
        private sealed class NoopAsyncDisposable : IAsyncDisposable
        {
            public static NoopAsyncDisposable Instance { get; } = new();
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }

        /// <summary>
        /// Completes synchronously and ignores both the reason and the token, so a caller awaiting
        /// it neither waits nor sees a cancellation.
        /// </summary>
        public override ValueTask<IAsyncDisposable> DeferChangesAsync(
            AppMutationReason reason,
            CancellationToken cancellationToken)
            => ValueTask.FromResult<IAsyncDisposable>(NoopAsyncDisposable.Instance);

        public override string CachedAppsFilePath { get; } = string.Empty;

        /// <summary>
        /// Both commands are null, so anything binding to or invoking them has to handle a missing
        /// command.
        /// </summary>
        public RelayCommand<PortableAppViewModel>? DoubleClickCommand { get; } = null;

        // interface impl
        public InstalledAppsViewSettings ViewSettings { get; } = new InstalledAppsViewSettings();

        public RelayCommand<string>? CreateCheckedAppsShortcutCommand { get; } = null;

        public DesignPortableAppsViewModel(Microsoft.Extensions.Logging.ILogger logger,
            SettingsModel settings,
            Services.IAppPackageFetchService fetchService,
            Services.IAppUpdatesService appUpdateService,
            Services.SWInstallsCacheService swInstallsCache,
            Operations.IForegroundOperationRunner foregroundOperationRunner,
            Presentation.IStatusPresenter? statusPresenter = null)
            : base(logger, settings, fetchService, appUpdateService, swInstallsCache,
                  foregroundOperationRunner, statusPresenter)
        {
        }

        protected override void GetViewSettings()
        {
        }

        public override Task OnScanAppsAsync(CancellationToken ct)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// UseLocalCache and HideRelatedApps have neither a setter nor an initializer, so they
        /// always read false.
        /// </summary>
        public override bool UseLocalCache { get; }
        protected override void OnGotLocalApps()
        {
        }

        public override bool HideRelatedApps { get; }

        /// <summary>
        /// Plain auto-properties: whatever is assigned is stored and read back, with no further
        /// effect.
        /// </summary>
        public override DateTime? LastUpdateCheck { get; set; }
        public override bool IsMonitoringEnabled { get; set; }

        protected override Task<bool> InstallAsync(PortableAppViewModel appViewModel, bool silent, CancellationToken ct)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The failure is returned as a faulted task rather than thrown, so the
        /// NotSupportedException surfaces only when the caller awaits the result.
        /// </summary>
        protected override Task<Services.AppPackageApplyPreparation> PrepareUpdateInstallAsync(
            PortableAppViewModel app,
            bool silent,
            Guid foregroundOperationId,
            CancellationToken ct)
            => Task.FromException<Services.AppPackageApplyPreparation>(
                new NotSupportedException(
                    "Design-time updates cannot prepare packages."));

        /// <summary>
        /// The preparation passed in is disposed before Failed is reported, so it is released even
        /// though nothing is applied.
        /// </summary>
        protected override Task<Services.AppPackageApplyResult> ApplyPreparedUpdateInstallAsync(
            PortableAppViewModel app,
            Services.AppPackageApplyPreparation preparation,
            Services.AdministratorAccessResolution administratorAccess,
            CancellationToken ct)
        {
            preparation.Dispose();
            return Task.FromResult(Services.AppPackageApplyResult.Failed);
        }

        protected override Task<FENDANIA.App.UI.Services.AppRemovalResult> UninstallAppAsync(
            PortableAppViewModel app,
            UninstallMode uninstallMode,
            string? optionId,
            AppOperationSession operation,
            Services.AdministratorAccessResolution administratorAccess,
            bool isBatch,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(FENDANIA.App.UI.Services.AppRemovalResult.FailedOrUnverified);
        }

        /// <summary>
        /// Ignores its argument and returns the same value on every call.
        /// </summary>
        public string GetShortcutDestinationFolder(string destShortcutFolder)
        {
            string shortcutFolder = string.Empty;
            return shortcutFolder;
        }

        /// <summary>
        /// Empty, so the list passed in is left unchanged.
        /// </summary>
        protected override void AddNewUpdates(List<PortableAppViewModel> appsList)
        {
        }

        protected override void AddNewApp(IList appModels, PortableAppViewModel app)
        {
        }
    }
}
