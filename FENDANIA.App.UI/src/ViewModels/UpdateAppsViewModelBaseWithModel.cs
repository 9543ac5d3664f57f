/*
 * Abstract view model that fills a list of installed applications, either from a JSON cache file
 * or from a scan, and matches them against downloaded software installer records to find updates.
 * It then downloads, installs or uninstalls the apps the user selects. A typical flow loads Apps
 * through GetAppsLocalAsync or RefreshView and then runs OnCheckUpdatesAsync, which calls
 * GetUpdatesAsync and RefreshUpdates to attach matches through AddNewUpdates. ApplyUpdatesAsync
 * and ApplyAppUpdates then download and install the chosen apps. The flags IsRefreshing,
 * IsCheckingUpdates, IsApplyingUpdates and IsUninstalling combine into IsBusy, which gates the
 * commands, and long operations share one CancelSource that each creates with NewCancelSource and
 * releases with DisposeCancelSource.
 */
using ZalnoRia.Core.Common.Extensions;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Common.Logger;
using ZalnoRia.Core.Common.Models;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Extensions;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Utils;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Messaging;
using FENDANIA.App.UI.Services;
using FENDANIA.Downloader.AppHttpClient;
using FENDANIA.Models.Shared;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FENDANIA.App.UI.ViewModels
{
    /// <summary>
    /// Provides a base view model for managing applications with update capabilities, including support for filtering,
    /// updating, uninstalling, and tracking software packages.
    /// </summary>
    /// <remarks>UpdateAppsViewModelBase serves as an abstract foundation for view models that display and manage
    /// collections of installable applications, focusing on update detection, application of updates, and related
    /// operations such as sorting and filtering. Derived classes are expected to implement application discovery,
    /// installation logic, and environment-specific behaviors. This class coordinates asynchronous operations and
    /// exposes properties and commands suitable for binding to UI elements in MVVM architectures. Thread safety and
    /// asynchrony are managed internally, but derived classes should observe the same threading conventions when
    /// extending functionality.</remarks>
    /// <typeparam name="TItem">The type of application item managed by the view model. Must implement <see cref="IUpdateSWInstallerViewModel"/>
    /// and <typeparamref name="TModel"/>.</typeparam>
    /// <typeparam name="TModel">The model type associated with the application item. Must implement <see cref="ISWInstallerItem"/> and <see
    /// cref="IUpdateSWInstaller"/>.</typeparam>
    public abstract class UpdateAppsViewModelBase<TItem, TModel> : SWAppsViewModelBase<TItem>, IUpdateAppsViewModelBase<TItem, TModel> where TModel : class, ISWInstallerItem, IUpdateSWInstaller where TItem : class, TModel, IUpdateSWInstallerViewModel
    {
        #region Abstracts

        /// <summary>
        /// Hide related apps, example if in a windows 32-bit app list, hide-display the 64-bit app.
        /// </summary>
        public abstract bool HideRelatedApps { get; }

        /// <summary>
        /// If a monitoring thread is enabled, used to monitor content changes to directories and files.
        /// </summary>
        public abstract bool IsMonitoringEnabled { get; set; }

        /// <summary>
        /// Enable local cache of apps.
        /// </summary>
        public abstract bool UseLocalCache { get; }

        /// <summary>
        /// File path of the local cached apps JSON file.
        /// </summary>
        public abstract string? CachedAppsFilePath { get; }

        /// <summary>
        /// Implement rescan app environment for new or removed apps, run in the UI thread.
        /// </summary>
        protected abstract void OnReScanApps();

        /// <summary>
        /// Implement when got local apps soon after this instance loaded, test value for nulls.
        /// </summary> 
        protected abstract void OnGotLocalApps();

        /// <summary>
        /// Implement to refresh apps quickly asynchronously, executed soon after this instance is instanciated and loaded.
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public abstract Task OnScanAppsAsync(CancellationToken ct);

        /// <summary>
        /// Implement the when the last update check timestamp.
        /// </summary>
        public abstract DateTime? LastUpdateCheck { get; set; }

        /// <summary>
        /// How long the local cached app values are valid for.
        /// </summary>
        protected TimeSpan CacheLifeTime { get; } = TimeSpan.FromDays(1);

        /// <summary>
        /// After update comparison complete, implement to format new updates found in apps.
        /// </summary>
        /// <param name="appModels"></param>
        /// <param name="newUpdates"></param>
        protected abstract void AddNewUpdates(List<TItem> appModels, List<SWInstaller> newUpdates);

        /// <summary>
        /// Implemented to turn a model of type TNewModel into an item and add it to appModels;
        /// GetAppsLocalAsync calls it once for each model read from the cache file, before the
        /// built list is handed to SetApps.
        /// </summary>
        protected abstract void AddNewApp<TNewModel>(ICollection<TItem> appModels, TNewModel app);

        /// <summary>
        /// Implement to unstall a local app.
        /// </summary>
        /// <param name="app">Local app view model.</param>
        /// <param name="uninstallMode">Forced, recommended uninstall options.</param>
        /// <param name="silent"></param>
        /// <returns>Returns true if runs.</returns>
        /// <exception cref="Exception"></exception>
        protected abstract Task<bool> UninstallAppAsync(TItem app, UninstallMode uninstallMode, bool silent);


        #endregion Abstracts


        /// <summary>
        /// If any apps found with updates.
        /// </summary>
        private List<TItem> _appsWithUpdates = new List<TItem>(0);

        /// <summary>
        /// User filter used to select specific apps to display.
        /// </summary>
        private int _selectedAppsFilter = 0;


        /// <summary>
        /// Set true by GetUpdatesAsync once a match pass has run, and cleared at the start of each
        /// check and by ResetUpdateStatus; RefreshUpdate and RefreshUpdates return early and
        /// IsAllUpToDate stays false while it is false.
        /// </summary>
        private bool _hasUpdatesBeenChecked = false;

        /// <summary>
        /// Backing fields for two of the busy flags; their setters also call
        /// UpdateToolButtonsCanExecute so IsBusy and each command's CanExecute follow them.
        /// </summary>
        private bool _isCheckingUpdates = false;
        private bool _isUninstalling = false;


        /// <summary>
        /// Visibility mirrors of the boolean update-state properties for XAML binding. Their
        /// setters are private and raise no notification themselves, so the AppsWithUpdates and
        /// HasUpdatesBeenChecked setters assign them and call OnPropertyChanged explicitly.
        /// </summary>
        public Visibility HasAnyMinorUpdatesVisible { get; private set; } = Visibility.Collapsed;
        public Visibility HasAnyMajorUpdatesVisible { get; private set; } = Visibility.Collapsed;
        public Visibility IsAllUpToDateVisible { get; private set; } = Visibility.Collapsed;
        public Visibility HasUpdatesBeenCheckedVisible { get; private set; } = Visibility.Collapsed;




        /// <summary>
        /// Passes the logger, settings and installer cache service to the base class; no state of
        /// its own is set up here.
        /// </summary>
        protected UpdateAppsViewModelBase(ILogger logger, SettingsModel settings, SWInstallsCacheService swInstallsCache)
            : base(logger, settings, swInstallsCache)
        {
        }





        /// <summary>
        /// Dispose method from the <see cref="IDisposable"/> interface.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path does work; a call with false returns without touching
            // monitoring or the base class.
            if (!disposing) return;
            try
            {
                // Monitoring is switched off before the base class is disposed, so the
                // implementation can stop watching directories while base resources still exist.
                // Any failure is logged as critical and not rethrown, so disposal does not throw
                // to the caller.
                IsMonitoringEnabled = false;

                // Baseclass
                base.Dispose(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger?.LogCritical(ex, "Critical error disposing UpdateAppsViewModelBase");
            }
        }
        /// <summary>
        /// Dispose method implementation from the <see cref="IDisposable"/> interface.
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup and then tells the garbage collector not to run a finalizer
            // for this instance.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void SetIsBusy()
        {
            // IsBusy is true while any one of the four operations runs; for example, a finished
            // refresh with an uninstall still in progress leaves it true, which keeps the commands
            // disabled.
            IsBusy = IsApplyingUpdates || IsRefreshing || IsCheckingUpdates || IsUninstalling;
        }



        #region Local Cache Apps

        /// <summary>
        /// If IsRefreshing is true, the local cached apps will not be fetched.
        /// </summary>
        public async Task GetAppsLocalAsync()
        {
            // Cache loading is skipped when the cache is disabled and also while a refresh is
            // running, so a scan's results are not overwritten and two loads cannot overlap.
            if (!UseLocalCache || IsRefreshing)
            {
                return;
            }

            // IsRefreshing is raised before the background work and lowered in the finally block,
            // so each early return inside the lambda still clears it.
            IsRefreshing = true;
            NewCancelSource();
            var ct = CancelSource.Token;
            try
            {
                // File reading, deserializing and item creation run on a thread-pool thread; the
                // token also goes to Task.Run, so a cancel before start skips the work and
                // surfaces as the OperationCanceledException caught below.
                await Task.Run(() =>
               {

                   using var sw = new StopClock("Getting cached application values...", log: false);

                   // A missing cache file is not an error; the lambda simply ends and the finally
                   // block still schedules the rescan.
                   if (!FileHelper.FileExists(CachedAppsFilePath!, false)) return;

                   // If file is old, don't return it (don't return old info...)
                   FileInfo fi = new FileInfo(CachedAppsFilePath!);
                   // If Minimum (=never timeout) return anyway
                   if (CacheLifeTime != TimeSpan.MinValue)
                   {
                       // Example: with the one-day lifetime, a file written at 09:00 yesterday
                       // expires at 09:00 today, so a read at 10:00 finds the expiry earlier than
                       // now and ignores the stale cache. A lifetime of TimeSpan.MinValue skips
                       // this test entirely.
                       if (fi.LastWriteTime.Add(CacheLifeTime) < DateTime.Now)
                       {
                           Logger?.LogDebug($"Skipping getting cached application values, cache is too old {fi.LastWriteTime}");

                           return;
                       }
                   }

                   Logger?.LogDebug(sw.StartDescription);

                   // A null result from the JSON reader becomes an empty list, and an empty list
                   // ends the load without calling SetApps.
                   List<TModel> newApps = JsonFileHelper.ReadJsonFile<List<TModel>>(CachedAppsFilePath) ?? new List<TModel>(0);

                   if (newApps.Count == 0) return;

                   // The reboot test is against the file's write time: if the machine has
                   // restarted since the cache was saved, any restart recorded in it has already
                   // happened, so the flag is cleared on each model.
                   bool rebooted = DateTimeHelper.IsRebootedSince(fi.LastWriteTime);

                   SetDebug($"Adding {newApps.Count} cached apps...");

                   var newAppList = new List<TItem>(newApps.Count);

                   foreach (var app in newApps)
                   {
                       // Cancellation is polled per app; returning here discards the partly built
                       // list because SetApps has not been called yet.
                       if (ct.IsCancellationRequested) return;

                       // No restart required if rebooted since the cache was written
                       if (rebooted)
                       {
                           app.RestartRequired = false;
                       }

                       SetDebug(null, $"Adding {app.AppDisplayName} {app.DisplayVersion} {app.Platform}", false);
                       AddNewApp(newAppList, app);

                   }

                   // should be set before ordering... .cached val wont fire updates
                   SetApps(newAppList, Settings.AutoSortAppsByUpdates);
                   // OnGotLocalApps runs after SetApps, so implementations see the populated Apps
                   // collection.
                   OnGotLocalApps();


                   // Icons
                   SetDebug($"Settings icons...");
                   // Icons are set after the list is published so the list appears without waiting
                   // for them; a failure on one app is reported through SetError and the loop goes
                   // on to the next.
                   foreach (var app in newAppList)
                   {
                       try
                       {
                           if (ct.IsCancellationRequested) return;
                           app.SetAppIcon(async: true);
                       }
                       catch (Exception ex)
                       {
                           SetError(ex);
                       }
                   }

                   Logger?.LogDebug(sw.TotalDurationElapsed);

                   // Marking the view refreshed means the following OnCheckUpdatesAsync does not
                   // call RefreshView first, so the cached list is checked as loaded.
                   IsViewRefreshed = true;


                   if (Apps.Count > 0)
                   {
                       // The returned task is not awaited, so the update check proceeds on its own
                       // while this method's finally block runs.
                       OnCheckUpdatesAsync(ct);
                   }
               }, ct);


            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation ends the load quietly; other failures are logged and not rethrown.
                Logger?.LogError(ex, ex.Message);
            }
            finally
            {
                // After each load attempt, successful or not, OnReScanApps is scheduled once
                // through a FireOnceTimer set to 2000, so a full rescan follows the quick cached
                // display.
                DisposeCancelSource();
                new FireOnceTimer(OnReScanApps, 2000).Start();
                IsRefreshing = false;
            }
        }


        /// <summary>
        /// Save apps into a local cache.
        /// </summary>
        protected void SaveLocalCache()
        {
            // With caching on, the save is started and waited on for at most one millisecond, so
            // the caller continues while the file is written in the background. With caching off,
            // any existing cache file is deleted so a stale list cannot be loaded later.
            if (UseLocalCache)
            {
                SaveAppsLocalAsync().Wait(1); // Cache apps to file, don't want to await
            }
            else
            {
                FileHelper.FileSafeDelete(CachedAppsFilePath!);
            }

            // Also send a notification that the list has changed
            // This is used to update the shortcut window list, if changes
            FireOnAppsChanged(this);
        }

        /// <summary>
        /// Save apps into a local cache.
        /// </summary>
        public async Task SaveAppsLocalAsync()
        {
            // Same rule as SaveLocalCache: a disabled cache removes the file instead of writing
            // it.
            if (!UseLocalCache)
            {
                FileHelper.FileSafeDelete(CachedAppsFilePath!);
                return;
            }

            await Task.Run(() =>
            {

                using (var sw = new StopClock("Saving application cache values...", log: false))
                {
                    try
                    {
                        // Apps is copied with ToList before serializing, and GetAppsLocalAsync
                        // later reads the file back as a list of TModel. Write errors are logged,
                        // not thrown, so callers that wait only briefly or not at all see no
                        // fault.
                        JsonFileHelper.SaveJsonFile(Apps.ToList(), CachedAppsFilePath!);
                        Logger?.LogDebug("Saving application values completed");
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        Logger?.LogError(ex, ex.Message);
                    }

                    Logger?.LogDebug(sw.TotalDurationElapsed);
                }
            });
        }

        #endregion Local Cache Apps



        /// <summary>
        /// Get any new updates.
        /// </summary>
        public void RefreshUpdatesCount()
        {
            // Rebuilds the list from Apps on each call; the new List reference makes the
            // AppsWithUpdates setter see a change and re-announce every dependent property.
            AppsWithUpdates = Apps.GetAppsWithUpdate().Cast<TItem>().ToList();
        }

        /// <summary>
        /// Apps that have updates available.
        /// </summary>
        public List<TItem> AppsWithUpdates
        {
            get => _appsWithUpdates;
            private set
            {
                // SetProperty compares list references, and RefreshUpdatesCount assigns a fresh
                // list each time, so this block runs on every refresh even when the same apps are
                // in it. Each count and flag below is computed from AppsWithUpdates, which is why
                // each one is re-announced here.
                if (SetProperty(ref _appsWithUpdates, value))
                {
                    OnPropertyChanged(nameof(HasOnlyMinorUpdates));
                    OnPropertyChanged(nameof(HasAnyMajorUpdates));
                    OnPropertyChanged(nameof(HasAnyMinorUpdates));
                    // Affects UI
                    HasAnyMajorUpdatesVisible = HasAnyMajorUpdates.ToVisibility();
                    OnPropertyChanged(nameof(HasAnyMajorUpdatesVisible));
                    HasAnyMinorUpdatesVisible = HasAnyMinorUpdates.ToVisibility();
                    OnPropertyChanged(nameof(HasAnyMinorUpdatesVisible));

                    OnPropertyChanged(nameof(IsAllUpToDate));
                    IsAllUpToDateVisible = IsAllUpToDate.ToVisibility();
                    OnPropertyChanged(nameof(IsAllUpToDateVisible));

                    OnPropertyChanged(nameof(MajorUpdatesCount));
                    OnPropertyChanged(nameof(MinorUpdatesCount));
                    OnPropertyChanged(nameof(NullTotalUpdatesCount));
                    OnPropertyChanged(nameof(BadgeUpdateTooltip));

                    OnPropertyChanged(nameof(TotalUpToDateCount));
                    OnPropertyChanged(nameof(TotalMatchCount));
                }
            }
        }

        /// <summary>
        /// Updates available tooltip for the UI element badge.
        /// </summary>
        public string BadgeUpdateTooltip
        {
            get
            {
                // Example: with NullTotalUpdatesCount of 3 the badge reads "3 updates available";
                // with no updates the count is null and the tooltip is empty.
                if (NullTotalUpdatesCount == null) return string.Empty;
                return $"{NullTotalUpdatesCount} updates available";
            }
        }

        /// <summary>
        /// Counts distinct installer package ids rather than apps, so two installed apps matched to
        /// the same package count once. Example: apps matched to packages A, A and B give 2. Apps
        /// without an installer all share a single null key. Returning null instead of zero lets
        /// the badge hide when there are no updates.
        /// </summary>
        public int? NullTotalUpdatesCount
        {
            get
            {
                if (AppsWithUpdates.Count > 0)
                {
                    return AppsWithUpdates.Select(x => x.SoftwareInstaller?.PackageUid).Distinct().Count();
                }
                return null;
            }
        }

        /// <summary>
        /// Both counts are recomputed from Apps on each read and are announced from the
        /// AppsWithUpdates setter.
        /// </summary>
        public int TotalUpToDateCount => Apps.GetUpToDateCount();

        public int TotalMatchCount => Apps.GetMatchCount();

        /// <summary>
        /// If any apps only minor updates are available.
        /// </summary>
        public bool HasOnlyMinorUpdates
        {
            get
            {
                // The Count guard matters because All returns true on an empty sequence; without
                // it a list with no updates would report only minor updates.
                if (AppsWithUpdates.Count > 0)
                    return AppsWithUpdates.All(x => x.IsMinorUpdate);

                return false;
            }
        }

        /// <summary>
        /// If any apps have minor updates available.
        /// </summary>
        public bool HasAnyMinorUpdates
        {
            get
            {
                // Any already gives false on an empty list; the guard keeps the same shape as
                // HasOnlyMinorUpdates.
                if (AppsWithUpdates.Count > 0)
                    return AppsWithUpdates.Any(x => x.IsMinorUpdate);

                return false;
            }
        }

        /// <summary>
        /// How many apps have minor updates available.
        /// </summary>
        public int MinorUpdatesCount
        {
            // Counts apps, not packages, so it can differ from NullTotalUpdatesCount; for example,
            // two minor updates matched to the same package give 2 here but 1 in the total.
            get => AppsWithUpdates.Count(x => x.IsMinorUpdate);
        }

        /// <summary>
        /// If any apps have major updates available.
        /// </summary>
        public bool HasAnyMajorUpdates
        {
            get
            {
                if (AppsWithUpdates.Count > 0)
                    return AppsWithUpdates.Any(x => x.IsMajorUpdate);

                return false;
            }
        }
        /// <summary>
        /// How many apps have major updates available.
        /// </summary>
        public int MajorUpdatesCount
        {
            // Counts apps with a major update, on the same per-app basis as MinorUpdatesCount.
            get => AppsWithUpdates.Count(x => x.IsMajorUpdate);
        }

        public bool IsAllUpToDate
        {
            // True only after a completed check on a non-empty list found nothing; before the
            // first check, or with no apps, the up-to-date indicator stays hidden even though
            // AppsWithUpdates is empty.
            get => (Apps.Count > 0) && HasUpdatesBeenChecked && (AppsWithUpdates.Count == 0);
        }




        /// <summary>
        /// Any checked apps with updates.
        /// </summary>
        public List<TItem> CheckedAppsWithUpdates
        {
            // Filters the currently checked apps down to those with an update; it is recomputed on
            // each read, so the toolbar text and download size follow the latest check marks.
            get => CheckedApps.GetAppsWithUpdate().Cast<TItem>().ToList();
        }

        protected override void OnCheckedAppsChange()
        {
            // Checking or unchecking apps changes which updates are selected, so the update list
            // and the values that depend on checked apps are re-announced.
            RefreshUpdatesCount();
            OnPropertyChanged(nameof(CheckedAppsWithUpdates));
            OnPropertyChanged(nameof(CheckedProgramsSize));
            OnPropertyChanged(nameof(CheckedDownloadFileSize));
            OnPropertyChanged(nameof(ToolbarUpdatesText));
        }

        /// <summary>
        /// Get the checked download file size.
        /// </summary>
        public override string CheckedDownloadFileSize => ((ulong)CheckedAppsWithUpdates.Sum(x => x.SoftwareInstaller?.DownloadSize ?? 0)).ToFileSize();

        /// <summary>
        /// Get the checked files download size.
        /// </summary>
        public string CheckedProgramsSize => ((ulong)CheckedApps.Sum(x => x.AppSize)).ToFileSize();



        /// <summary>
        /// Recomputes busy state and update counts and re-queries each command's CanExecute on the
        /// UI dispatcher, because the busy-flag setters that call this can run on background tasks.
        /// </summary>
        public override void UpdateToolButtonsCanExecute()
        {
            WpfHelper.Invoke(() =>
            {
                SetIsBusy();
                RefreshUpdatesCount();
                CheckUpdatesCommand.NotifyCanExecuteChanged();
                SetUpdatesCheckedCommand.NotifyCanExecuteChanged();
                ApplySingleUpdateCommand.NotifyCanExecuteChanged();
                UninstallCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanSubmitApps));
                SubmitAppCommand.NotifyCanExecuteChanged();
            }, DispatcherPriority.Normal);
        }






        #region Filter

        /// <summary>
        /// The stored int is cast straight to AppsFilterType, so the selector's index order must
        /// match the enum's values.
        /// </summary>
        public AppsFilterType SelectedAppsFilterType => (AppsFilterType)_selectedAppsFilter;

        /// <summary>
        /// User filter used to select specific apps to display.
        /// </summary>
        public int SelectedAppsFilter
        {
            get => _selectedAppsFilter;
            set
            {
                // The value is stored even during a refresh, but re-filtering waits until no
                // refresh is running and the list is not empty.
                SetProperty(ref _selectedAppsFilter, value);
                // Refresh if update check complete
                if (!IsRefreshing && Apps.Count != 0)
                {
                    FilterApps();
                }
            }
        }

        protected override Predicate<object> GetFilterAppView()
        {
            // Search text and filter type are captured when the predicate is built, so later
            // changes take effect only once a new predicate is requested.
            var search = SearchText?.Trim() ?? string.Empty;
            var selectedAppsFilter = SelectedAppsFilterType;
            return new Predicate<object>((obj) =>
            {
                var x = (TItem)obj;

                var resault = true;
                // ShortcutOnly keeps apps with a matched installer and View applies no status
                // filter; every other type first drops ignored apps and then applies its own test.
                if (selectedAppsFilter == AppsFilterType.ShortcutOnly)
                {
                    resault = x.HasSoftwareInstaller;
                }
                else if (selectedAppsFilter != AppsFilterType.View)
                {

                    // Ignore filters
                    resault = !x.IsIgnored();

                    if (resault)
                    {
                        if (selectedAppsFilter == AppsFilterType.UpdatesOnly)
                        {
                            resault = x.IsUpdateAvailable;
                        }
                        else if (selectedAppsFilter == AppsFilterType.UpToDate)
                        {
                            resault = x.HasSoftwareInstaller && !x.IsUpdateAvailable;
                        }
                        else if (selectedAppsFilter == AppsFilterType.SubmittedOnline)
                        {
                            resault = x.IsSubmitted;
                        }
                        else if (selectedAppsFilter == AppsFilterType.NotRegisteredOnline)
                        {
                            // An app counts as not registered when it has no matched installer, is
                            // not marked as related to another matched package, and has not
                            // already been submitted.
                            resault = !x.HasSoftwareInstaller && x.SWStatus.Status != SWPackageStatus.Matched_ExistsRelated && !x.IsSubmitted;
                        }
                    }
                }


                // Example: the search "media player x" yields the words "media" and "player", and
                // the one-letter "x" is dropped. An app passes only if each kept word is found in
                // its name, its publisher or the installer's publisher; the loop stops at the
                // first word that fails.
                if (resault && search.Length >= ValidSearchLength)
                {
                    foreach (var word in search.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => x.Length > 1))
                    {
                        resault = x.AppDisplayName.IndexOfX(word) >= 0 ||
                        x.AppPublisher.IndexOfX(word) >= 0 ||
                        x.SoftwareInstaller?.DisplayPublisher.IndexOfX(word) >= 0;
                        // Expand search to include descriptions
                        if (!resault && Settings.ExpandSearchResults)
                        {
                            // With ExpandSearchResults, a word missing from the names may still
                            // match the installer's short or full description. When
                            // SoftwareInstaller is null, the lifted comparison of null with 0 is
                            // false, so such apps can only match on their own name or publisher.
                            resault = x.SoftwareInstaller?.ShortDescription.IndexOfX(word) >= 0 ||
                                  x.SoftwareInstaller?.Description.IndexOfX(word) >= 0;
                        }
                        if (!resault)
                        {
                            break;
                        }
                    }
                }
                return resault;
            });
        }

        public override List<TItem> GetOrderApps(IEnumerable<TItem> list, bool byStatus)
        {
            Logger?.LogDebug("OrderApps");

            // The base order is by name, then by platform and version descending, so within one
            // name the higher platform value and the newest version come first.
            var orderedApps = list
                .OrderBy(x => x.DisplayName)
                .ThenByDescending(x => x.Platform)
                .ThenByDescending(x => x.DisplayVersionFull)
                .AsEnumerable();

            //Order by installer name if present, but order installers first
            if (byStatus)
            {
                // With byStatus the status ordering is applied on top of the base order, and the
                // cast turns the elements back into TItem.
                orderedApps = orderedApps
                    .OrderByStatus()
                    .Cast<TItem>();
            }

            return orderedApps.ToList();
        }


        public void RemoveApp(TItem app, bool setStatus)
        {
            // Removal is delegated to the base overload keyed by display name; the cache is then
            // saved with a one-millisecond wait so the file reflects the removal without blocking.
            RemoveApp(app, app.DisplayName, setStatus);

            SaveAppsLocalAsync().Wait(1); // Save list
        }

        #endregion Filter


        #region View


        protected override async Task RefreshView(CancellationToken ct)
        {

            // Scan for new apps
            try
            {
                // The installer download is started but not awaited, and the app scan goes ahead
                // regardless, because OnCheckUpdatesAsync later waits for the installers through
                // EnsureGotSoftwareAsync. A start failure is reported only when it is not caused
                // by cancellation.
                try
                {
                    // Start downloading software installs
                    SWInstallsCache.StartGetSoftwareInstalls(ct);
                }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                        SetError(ex);
                }

                // Exceptions from the scan propagate to the caller, and the finally block still
                // clears IsRefreshing.
                await OnScanAppsAsync(ct);

                IsViewRefreshed = true;

            }
            finally
            {
                IsRefreshing = false;
            }
            // Get the updates
            if (ct.IsCancellationRequested) return;
            // When reached from OnCheckUpdatesAsync, IsCheckingUpdates is already true, so this
            // call returns a completed task at once and does not start a second check.
            await OnCheckUpdatesAsync(ct);
        }

        public override void OnRefreshingChanged()
        {
            // Don't need to check status for updates here, done in OnScanAppsAsync
        }


        #endregion View





        #region Update Checks



        /// <summary>
        /// If update search has been performed at least once.
        /// </summary>
        public bool HasUpdatesBeenChecked
        {
            get => _hasUpdatesBeenChecked;
            private set
            {
                // The visibility mirror is refreshed only when the flag actually changes.
                if (SetProperty(ref _hasUpdatesBeenChecked, value))
                {
                    HasUpdatesBeenCheckedVisible = value.ToVisibility();
                    OnPropertyChanged(nameof(HasUpdatesBeenCheckedVisible));
                }
            }
        }


        protected void ResetUpdateStatus()
        {
            // Status changes on Apps are made on the UI dispatcher because the collection is bound
            // to the view.
            WpfHelper.Invoke(() =>
            {
                SWInstallerExtensions.SetStatusNotChecked(Apps);
            }, DispatcherPriority.Normal);

            // Clearing the flag makes RefreshUpdate and RefreshUpdates do nothing until the next
            // successful check.
            HasUpdatesBeenChecked = false;

            OnUpdateToolButtonsCanExecute();
        }

        /// <summary>
        /// If we are currently checking for updates
        /// </summary>
        public bool IsCheckingUpdates
        {
            get => _isCheckingUpdates;
            private set
            {
                // UpdateToolButtonsCanExecute is called even when the value is unchanged, so the
                // repeated false assignments in finally blocks still re-query the commands.
                SetProperty(ref _isCheckingUpdates, value);
                UpdateToolButtonsCanExecute();
            }
        }

        /// <summary>
        /// If applications are uninstalling.
        /// </summary>
        public bool IsUninstalling
        {
            get => _isUninstalling;
            set
            {
                // Public setter, unlike IsCheckingUpdates, with the same busy-state refresh after
                // each assignment.
                SetProperty(ref _isUninstalling, value);
                UpdateToolButtonsCanExecute();
            }
        }

        /// <summary>
        /// Shows "Unavailable" until a check has recorded LastUpdateCheck.
        /// </summary>
        public string LastUpdateCheckText =>
            LastUpdateCheck == null ? "Unavailable" : LastUpdateCheck.Value.ToDateAndTimeString();

        private RelayCommand? _setUpdatesCheckedCommand;

        /// <summary>
        /// Created on first access; enabled only when nothing is running and at least one app has
        /// an update.
        /// </summary>
        public RelayCommand SetUpdatesCheckedCommand =>
            _setUpdatesCheckedCommand
            ?? (_setUpdatesCheckedCommand = new RelayCommand(SetUpdatesChecked, () => !IsBusy && AppsWithUpdates.Count != 0));

        private RelayCommand? _checkUpdatesCommand;
        public RelayCommand CheckUpdatesCommand
        {
            get
            {
                // Created on first access; the command relies on IsBusy, raised by
                // IsCheckingUpdates, to disable itself while the check runs.
                return _checkUpdatesCommand
                    ?? (_checkUpdatesCommand = new RelayCommand(async () =>
                    {
                        await CheckUpdatesAsync();
                    }, () => { return !IsBusy; }));
            }
        }


        public async Task CheckUpdatesAsync()
        {
            try
            {
                // A fresh cancel source is made for the manual check, and errors raised after a
                // cancel request are not reported. The finally block clears IsCheckingUpdates and
                // releases the source.
                NewCancelSource();
                await OnCheckUpdatesAsync(CancelSource.Token);
            }
            catch (Exception ex)
            {
                if (CancelSource?.IsCancellationRequested != true)
                    SetError(ex);
            }
            finally
            {
                IsCheckingUpdates = false;
                DisposeCancelSource();
            }
        }

        /// <summary>
        /// Check for updates, software installers.
        /// </summary>
        /// <returns></returns>
        public Task OnCheckUpdatesAsync(CancellationToken ct, bool disableNotify = false)
        {
            // Re-entry guard: a call while a check runs returns a completed task instead of
            // queuing another check. The flag is set before Task.Run and cleared in the lambda's
            // finally block.
            if (IsCheckingUpdates) return Task.CompletedTask;

            IsCheckingUpdates = true;

            return Task.Run(async () =>
            {
                try
                {
                    // Refresh the view first if it hasn't been
                    if (!IsViewRefreshed)
                    {
                        // RefreshView needs a token, so a cancel source is created if none exists;
                        // the check ends if that refresh was cancelled or found no apps.
                        if (CancelSource == null)
                        {
                            NewCancelSource();
                        }

                        await RefreshView(CancelSource.Token);

                        if (CancelSource.IsCancellationRequested || Apps.Count == 0)
                        {
                            return;
                        }
                    }

                    SetTooltipStatus("Checking for updates...");

                    SetInfo("Checking for updates...", "Connecting to application server...");

                    // The checked flag is cleared and every app is shown as checking before the
                    // network work begins; GetUpdatesAsync sets the flag again once matching has
                    // run.
                    HasUpdatesBeenChecked = false;
                    WpfHelper.Invoke(() =>
                     {
                         SWInstallerExtensions.SetStatus(Apps, SWPackageStatus.Checking_ForUpdates);
                     }, DispatcherPriority.Normal);



                    // Download if needed
                    if (!await SWInstallsCache.EnsureGotSoftwareAsync(ct))
                    {
                        // If installer data could not be obtained, statuses go back to not checked
                        // and the method returns without an error message.
                        ResetUpdateStatus();
                        return;
                    }

                    ct.ThrowIfCancellationRequested();

                    CurrentStatus = "Checking for updates...";
                    CurrentStatusDetailed = string.Empty;


                    // Matching works on a copy of Apps, so changes to the bound collection during
                    // the awaits do not alter the list being matched.
                    var appList = new List<TItem>(Apps);

                    // Get Updates
                    bool scanFailed = false;
                    try
                    {
                        await GetUpdatesAsync(appList, ct, true);
                    }
                    catch (Exception ex)
                    {
                        // A network-type failure (a task cancellation, HTTP or web exception,
                        // tested on the innermost exception) becomes a failed-scan message only if
                        // matching had already set HasUpdatesBeenChecked. Any other failure goes
                        // to the outer catch, which resets all statuses.
                        var baseEx = ex.GetBaseException();
                        // allow requestexception thrown from GetUpdatesAsync()..
                        // not sure how it happens, but catch is safer I guess
                        if (HasUpdatesBeenChecked &&
                            (baseEx is TaskCanceledException || baseEx is HttpRequestException || baseEx is WebException))
                        {
                            scanFailed = true;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Sort by update status(-never showed)
                    if (Settings.AutoSortAppsByUpdates)
                    {
                        // Sorting also runs after a failed scan, so whatever statuses were set are
                        // grouped.
                        OnSortAppsByStatus();
                    }

                    if (scanFailed)
                    {
                        SetError("Checking for updates failed", "Could not connect to application server!");
                    }
                    else
                    {
                        SetInfo("Checking for updates completed", AppsWithUpdates.Count == 0 ? "No new updates" : $"{AppsWithUpdates.Count} new updates found");
                    }

                    if (!disableNotify)
                    {
                        // The UpdatesAvailable message is sent after each completed or partly
                        // failed check unless disableNotify is set, as AutoInstallUpdates does.
                        UpdatesAvailableNotify();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure resets statuses and clears the checked flag. Cancellation gives
                    // a warning, a connection-type failure gives an error and rebuilds the list
                    // with the current sort setting, and anything else is reported with the
                    // exception.
                    SetTooltipStatus(string.Empty);
                    ResetUpdateStatus();
                    var baseEx = ex.GetBaseException();
                    if (ct.IsCancellationRequested)
                    {
                        SetWarn("Checking for updates cancelled");
                    }
                    else if (baseEx is TaskCanceledException || baseEx is HttpRequestException || baseEx is WebException)
                    {
                        // Request timed out.
                        SetError("Checking for updates failed", "Could not connect to application server!");
                        RefreshAppsList(Settings.AutoSortAppsByUpdates);
                    }
                    else
                    {
                        SetError(ex, "Checking for updates failed");
                    }
                }
                finally
                {
                    // The shared cancel source is released here, so callers that continue with
                    // other work, such as AutoInstallUpdates, must create a new one.
                    IsCheckingUpdates = false;
                    DisposeCancelSource();
                }

            }, ct);
        }



        /// <summary>
        /// Matches appList against the cached installers, publishes the result through
        /// RefreshUpdates and stamps LastUpdateCheck; cancellation is checked before and after the
        /// optional wait for installer data.
        /// </summary>
        protected async Task GetUpdatesAsync(List<TItem> appList, CancellationToken ct, bool disableCheck = false)
        {
            using var sw = new StopClock("GetUpdates", log: false);

            ct.ThrowIfCancellationRequested();

            // Callers that have already waited for installer data, such as OnCheckUpdatesAsync,
            // pass disableCheck so the wait is not repeated.
            if (!disableCheck)
            {
                // Get connection to software install, wait for results
                var gotSoftware = await SWInstallsCache.EnsureGotSoftwareAsync(ct);
                if (!gotSoftware)
                {
                    return;
                }
            }

            ct.ThrowIfCancellationRequested();

            // Match updates
            var appUpdates = SWInstallsCache.SoftwareInstalls!
                .GetMatches(appList.Cast<IUpdateSWInstaller>().ToList());

            // Capture update checked status for future ref
            HasUpdatesBeenChecked = true;

            // Assign the data to the UI
            RefreshUpdates(appList, appUpdates);

            // Auto check updates
            if (Settings.AppsUpdatesAutoCheck)
            {
                // RefreshUpdates receives an explicit app list and so skips its own auto-check,
                // which is why it is done here. Setting HasUpdatesBeenChecked just before that
                // call is required, as RefreshUpdates returns at once while the flag is false.
                SetUpdatesChecked();
            }

            // LastUpdateCheck is recorded only when matching completed, not when installer data
            // was unavailable or the call was cancelled.
            LastUpdateCheck = DateTime.Now;
        }

        public void SetUpdatesChecked()
        {
            WpfHelper.Invoke(() =>
            {
                foreach (var app in Apps)
                {
                    // Assigns the mark instead of only setting it, so apps that cannot update are
                    // unchecked too; for example, a previously checked app with no update becomes
                    // unchecked.
                    app.IsChecked = app.CanUpdate;
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Allows updating of a single AppViewModel
        /// </summary>
        /// <param name="app"></param>
        public void RefreshUpdate(TItem app)
        {
            try
            {
                // Does nothing before the first completed check, for a null app, or when installer
                // data is null or empty; the != false test covers both the null and the true
                // result.
                if (!HasUpdatesBeenChecked) return;
                if (app == null || SWInstallsCache?.SoftwareInstalls?.IsEmpty() != false) return;

                //Adjust the existing _appList entry to reflect new updates
                var appList = new List<TItem>() { app };
                var appUpdates = SWInstallsCache?.SoftwareInstalls?.GetMatches(appList.Cast<IUpdateSWInstaller>().ToList())
                    ?? new List<SWInstaller>(0);

                //ui thread
                //Refresh the UI to show new info
                WpfHelper.Invoke(() =>
                {
                    // With no match, the installer link is cleared so the app stops showing an
                    // update; either way the update list is recomputed on the UI thread.
                    if (appUpdates.Any())
                    {
                        AddNewUpdates(appList, appUpdates);
                    }
                    else
                    {
                        // No updates, remove...
                        app.SoftwareInstaller = null;
                    }
                    RefreshUpdatesCount();
                }, DispatcherPriority.Normal);

                //Auto check if needed
                if (Settings.AppsUpdatesAutoCheck && app.HasSoftwareInstaller && app.CanUpdate)
                {
                    // Auto-checking here only sets the mark; unlike SetUpdatesChecked, it does not
                    // uncheck an app that has no update.
                    app.IsChecked = true;
                }

                // The main view is told to refresh its update tooltip.
                SetTooltipUpdates();
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }

        /// <summary>
        /// Re-match updates on all apps installed and available locally.
        /// </summary>
        public void RefreshUpdates(List<TItem>? appList = null, List<SWInstaller>? appUpdates = null)
        {
            try
            {
                if (!HasUpdatesBeenChecked) return;

                // Called from multiple places, sort status must be preserved
                // Don't re-sort this list as it may have just been sorted
                var disableCheckForUpdate = appList != null;
                // An explicit app list means a caller such as GetUpdatesAsync handles ordering and
                // auto-check itself; without one, all of Apps is copied and this method
                // auto-checks.
                appList ??= new List<TItem>(Apps);

                // Get the updates if we need them
                if (appUpdates.IsEmpty())
                {
                    // Without supplied matches, matching is redone against the cached installers;
                    // reaching this point requires HasUpdatesBeenChecked, which is set only after
                    // installers were matched.
                    appUpdates = SWInstallsCache.SoftwareInstalls!
                        .GetMatches(appList.Cast<IUpdateSWInstaller>().ToList());
                }

                // Show only once for each package
                try
                {
                    // Updates are attached first. Then, for each matched package that lists
                    // related installed apps, each app in Apps found to be related loses its
                    // submit option and is either removed when HideRelatedApps is set or marked
                    // Matched_ExistsRelated with the package's display name.
                    AddNewUpdates(appList, appUpdates);

                    // Process relate apps
                    foreach (var update in appUpdates.Where(x => x.RelatedInstalledApps.IsEmpty() == false))
                    {
                        // Get Apps
                        foreach (var swRelatedApp in update.RelatedInstalledApps)
                        {
                            // ToList snapshots the matches, so removing from Apps inside the loop
                            // does not change the sequence being enumerated.
                            foreach (var relatedApp in Apps.Where(x => x.IsRelatedApp(swRelatedApp)).ToList())
                            {
                                relatedApp.CanSubmitApp = false;
                                if (HideRelatedApps)
                                {
                                    Apps.Remove(relatedApp);
                                }
                                else
                                {
                                    relatedApp.SWStatus?.SetStatus(SWPackageStatus.Matched_ExistsRelated, update.AppDisplayName);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error in this section is reported, but the tooltip, change notification
                    // and cache save below still run.
                    SetError(ex);
                }

                // Auto check updates
                if (!disableCheckForUpdate && Settings.AppsUpdatesAutoCheck)
                {
                    SetUpdatesChecked();
                }

                // The method finishes by refreshing the tooltip, notifying listeners that the list
                // changed, and starting a cache save with a one-millisecond wait.
                SetTooltipUpdates();

                FireOnAppsChanged(this);
                SaveAppsLocalAsync().Wait(1);

            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }

        /// <summary>
        /// Sends a message to the main view through the messenger; the receiver decides how to tell
        /// the user.
        /// </summary>
        private void UpdatesAvailableNotify()
        {
            //Notifing users of updates
            Messenger.Send(new MainViewMessage(this, MainViewMessageIds.UpdatesAvailable));
        }

        /// <summary>
        /// Asks the main view to refresh its update tooltip.
        /// </summary>
        protected void SetTooltipUpdates()
        {
            Messenger.Send(new MainViewMessage(this, MainViewMessageIds.SetTooltipUpdatesAvailable));
        }






        #endregion Update Checks



        #region Update Apps



        /// <summary>
        /// Completely automate apps updates process. This is run async from system tray on a timer.
        /// On completion IsApplyingUpdates is set.
        /// </summary>
        /// <returns></returns>
        public async Task<int> AutoInstallUpdates()
        {
            // Runs scan, check and apply in order: the scan result is marked refreshed so the
            // check does not rescan, and the check's notification is suppressed.
            CancellationToken ct;
            try
            {
                // Do the actual update...
                NewCancelSource();
                ct = CancelSource.Token;
                await OnScanAppsAsync(ct);
                IsViewRefreshed = true;
                await OnCheckUpdatesAsync(ct, true);

                // Do the auto update...
                NewCancelSource();
                // OnCheckUpdatesAsync releases the cancel source in its finally block, so a new
                // one is made before applying updates.
                ct = CancelSource.Token;
                // autoApplyAllUpdates takes every app with an update, not only checked ones, and
                // skips apps that cannot install silently.
                return await ApplyUpdatesAsync(ct, true, true);
            }
            catch (Exception ex)
            {
                if (CancelSource?.IsCancellationRequested != true)
                    SetError(ex);

                // Any failure yields 0 updated; the error is shown only if it was not caused by a
                // cancel request.
                return 0;
            }
            finally
            {
                DisposeCancelSource();
                // All busy flags are cleared whatever the outcome, so the UI is usable after an
                // automatic run.
                IsRefreshing = IsCheckingUpdates = IsApplyingUpdates = false;
                SetTooltipUpdates();
            }
        }


        protected override void OnCancelling()
        {
            // Matters only during an update run: apps still in the waiting status are marked
            // cancelled, and apps in any other status keep it.
            if (!IsApplyingUpdates) return;

            // Install cancelling
            foreach (var app in AppsToUpdate.Where(x => x.SWStatus.Status == SWPackageStatus.Matched_WaitingToInstall))
            {
                app.SWStatus.SetSWCancelled();
            }
        }

        protected override async Task<int> ApplyUpdatesAsync(CancellationToken ct, bool silent, bool autoApplyAllUpdates = false)
        {
            // Example: with 5 apps having updates and 2 of them checked, an automatic run takes
            // all 5 and a manual run takes the 2.
            if (autoApplyAllUpdates)
            {
                AppsToUpdate = AppsWithUpdates;
            }
            else
            {
                AppsToUpdate = CheckedAppsWithUpdates;
            }

            // Returns 0 without starting work when nothing is selected; otherwise the result is
            // the count of apps installed.
            if (AppsToUpdate.Count == 0)
            {
                Logger?.LogDebug($"No apps to update. AutoApplyAll={autoApplyAllUpdates}");
                return 0;
            }

            var appsUpdatedCount = 0;

            return await Task.Run(async () =>
            {
                try
                {

                    // Apps that cannot install silently are skipped
                    if (autoApplyAllUpdates)
                    {
                        // Example: of 5 auto-selected apps, the 2 whose installer disables silent
                        // mode are removed from AppsToUpdate and given a "Cannot auto-update"
                        // warning, leaving 3 to process.
                        var silentDisabledApps = AppsToUpdate.Where(x => x.SoftwareInstaller!.IsSilentDisabled).ToList();

                        AppsToUpdate = AppsToUpdate.Where(x => !x.SoftwareInstaller!.IsSilentDisabled).ToList();

                        foreach (var app in silentDisabledApps)
                        {
                            app.SetWarning("Cannot auto-update");
                        }
                    }

                    SetTooltipStatus($"Updating {AppsToUpdate.Count} applications...");
                    SetInfo($"Updating {AppsToUpdate.Count} applications...", string.Empty);

                    // The returned count is of apps actually installed, and the completion message
                    // shows it against the number attempted, for example "Updating 2/3
                    // applications completed".
                    appsUpdatedCount = await ApplyAppUpdates(AppsToUpdate, silent, autoApplyAllUpdates, ct);

                    //Let the user know it's done
                    if (ct.IsCancellationRequested)
                    {
                        SetInfo("Applying updates cancelled");
                        return appsUpdatedCount;
                    }
                    SetInfo($"Updating {appsUpdatedCount}/{AppsToUpdate.Count} applications completed", string.Empty);

                    SetTooltipStatus($"Updating {appsUpdatedCount}/{AppsToUpdate.Count} applications completed");
                }
                catch (Exception)
                {
                    // A failure after a cancel request becomes a warning and waiting apps are
                    // marked cancelled; other failures propagate to the caller.
                    if (ct.IsCancellationRequested)
                    {
                        SetWarn("Updating applications cancelled");
                        // Reset status
                        foreach (var app in AppsToUpdate.Where(x => x.SWStatus.Status == SWPackageStatus.Matched_WaitingToInstall))
                        {
                            app.SWStatus.SetSWCancelled();
                        }
                    }
                    else
                    {
                        throw;
                    }
                }

                return appsUpdatedCount;

            }, ct);
        }



        private RelayCommand<bool>? _applySingleUpdateCommand;

        public RelayCommand<bool> ApplySingleUpdateCommand =>
            _applySingleUpdateCommand
                ?? (_applySingleUpdateCommand = new RelayCommand<bool>(
                    async silent =>
                    {
                        await OnApplySingleUpdateAsync(silent);
                    },
                    silent =>
                    {
                        // Enabled only when idle and the selected app reports it can update; the
                        // boolean parameter is passed on as the silent flag.
                        return !IsBusy && SelectedApp != null && SelectedApp.CanUpdate;
                    }));


        protected override async Task ApplySingleUpdateAsync(CancellationToken ct, TItem appViewModel, bool silent)
        {
            try
            {
                SetTooltipStatus("Applying update...");

                await Task.Run(async () =>
                {
                    SetInfo($"Applying update for {appViewModel.DisplayName}...", string.Empty);
                    // A single-item list goes through the same download-and-install path as bulk
                    // updates; success means at least one app was installed.
                    var success = await ApplyAppUpdates(new List<TItem>() { appViewModel }, silent, false, ct) != 0;

                    if (ct.IsCancellationRequested)
                    {
                        SetInfo($"Applying update for {appViewModel.DisplayName} cancelled");
                    }
                    else
                    {
                        SetInfo(success ? $"Applying update for {appViewModel.DisplayName} completed" : $"Applying update for {appViewModel.DisplayName} failed", string.Empty);
                    }
                }, ct);

            }
            catch (Exception ex)
            {
                // Cancellation is judged from the shared CancelSource rather than ct; the finally
                // block then releases that source and clears IsApplyingUpdates.
                if (CancelSource?.IsCancellationRequested ?? false)
                {
                    SetWarn($"Applying update for {appViewModel.DisplayName} cancelled", string.Empty);
                }
                else
                {
                    SetError(ex);
                }
            }
            finally
            {
                DisposeCancelSource();
                IsApplyingUpdates = false;
                SetTooltipUpdates();
            }
        }



        /// <summary>
        /// Returns the number of apps installed, not downloaded; when InstallAfterDownload is off
        /// only downloads happen and the result is 0.
        /// </summary>
        private async Task<int> ApplyAppUpdates(ICollection<TItem> appsToUpdate, bool silent, bool autoApplyAllUpdates, CancellationToken ct)
        {
            // IsApplyingUpdates is set here and cleared in the finally block, so bulk and
            // single-update callers are both shown as busy for the length of this call.
            IsApplyingUpdates = true;

            var orgWindowsState = WindowState.Normal;
            // For manual runs the main window is minimised during installs when MinimizeOnInstall
            // is set, and its previous state is recorded so the finally block can restore it;
            // automatic runs leave the window alone.
            if (!autoApplyAllUpdates)
            {
                WpfHelper.Invoke(() =>
                {
                    if (Application.Current?.MainWindow != null)
                    {
                        orgWindowsState = Application.Current.MainWindow.WindowState;
                        // Don't minimise if update load
                        if (Settings.MinimizeOnInstall == true && orgWindowsState != WindowState.Minimized)
                        {
                            Application.Current.MainWindow.WindowState = WindowState.Minimized;
                        }
                    }

                }, DispatcherPriority.Normal);
            }

            // For multiple parallel downloads / update install
            var downloadsCompleted = false;
            var systemRestoreDescription = this.SystemRestoreDescription + " - Install updates";
            // A system restore point is started with a description built from
            // SystemRestoreDescription and ended with the same description in the finally block,
            // so it brackets all installs.
            StartSystemRestorePoint(systemRestoreDescription);
            List<TItem> appsToInstall = new List<TItem>();

            var processedCount = 0;
            var updatedCount = 0;
            var success = false;

            try
            {
                // Downloads run one after another on a separate task and add each successful
                // download to appsToInstall, while the loop below installs from that same list, so
                // installing one app can overlap downloading the next.
                var downloadTask = Task.Run(async () =>
                {
                    foreach (var update in appsToUpdate)
                    {
                        update.SWStatus.SetStatus(SWPackageStatus.Matched_WaitingToInstall, "Waiting to download...");
                    }

                    if (Settings.AutoSortAppsByUpdates)
                    {
                        OnSortAppsByStatus();
                    }

                    foreach (var update in appsToUpdate)
                    {
                        ct.ThrowIfCancellationRequested();

                        SetInfo($"Updating {++processedCount} / {appsToUpdate.Count} applications...", string.Empty);
                        SetTooltipStatus($"Updating {processedCount} / {appsToUpdate.Count} applications...");

                        ct.ThrowIfCancellationRequested();

                        // A failed download leaves the app out of appsToInstall, and the loop
                        // moves on to the next app.
                        success = await update.DownloadAsync(Settings.DownloadLocation, Settings.ServiceUrl, Logger, ct);
                        ct.ThrowIfCancellationRequested();
                        if (success)
                        {
                            appsToInstall.Add(update);
                            // With InstallAfterDownload, the status changes to waiting to update
                            // so the app shows as queued for install.
                            if (Settings.InstallAfterDownload)
                            {
                                update.SWStatus.SetStatus(SWPackageStatus.Matched_WaitingToInstall, "Downloaded, waiting to update...");
                            }
                        }
                        ct.ThrowIfCancellationRequested();
                    }

                    // The polling loop reads this flag to know no further downloads will arrive.
                    // The loop also stops polling once the download task has ended.
                    downloadsCompleted = true;

                }, ct);


                // Wait for download task to complete, check for apps to install
                if (Settings.InstallAfterDownload)
                {
                    // Keeps polling while downloads are still running or installs are pending.
                    // Example: with 3 apps, downloadsCompleted turns true after the third
                    // download, but the loop continues until the last queued install has been
                    // removed.
                    while ((!downloadsCompleted && !downloadTask.IsCompleted) || appsToInstall.Count > 0)
                    {
                        // Polls every 200 milliseconds; the delay honours ct, so a cancel ends the
                        // wait at once.
                        await Task.Delay(200, ct); // Check for downloaded packages
                        ct.ThrowIfCancellationRequested();

                        for (int i = 0; i < appsToInstall.Count; i++)
                        {
                            ct.ThrowIfCancellationRequested();

                            // An app that is already up to date by the time it is reached is
                            // marked "Already Updated" and not installed again, and it is not
                            // counted in updatedCount.
                            var appInstall = appsToInstall[i];

                            // Incase installed while waiting, prevents error and awaits.
                            if (appInstall.IsUpToDate)
                            {
                                // Pre Installed
                                appInstall.SWStatus.StatusText = "Already Updated";
                                success = true;
                            }
                            else
                            {
                                // A successful install raises the count, applies the update state
                                // to the item, and stamps LastUpdated in the app's settings,
                                // raising the settings change.
                                if (await InstallAsync(appInstall, silent, ct))
                                {
                                    updatedCount++;
                                    appInstall.SetAppUpdate();

                                    appInstall.AppSettings!.LastUpdated = DateTime.Now;
                                    appInstall.RaiseAppSettingsChanged();
                                }
                                else
                                {
                                    success = false;
                                }
                            }

                            // RemoveAt(i--) drops the handled entry and steps the index back, so
                            // the item that shifts into position i is not skipped. Example: with
                            // [A, B], i is 0 for A, becomes -1 after removal, then 0 again for B.
                            appsToInstall.RemoveAt(i--);

                            RefreshUpdatesCount();

                            ct.ThrowIfCancellationRequested();
                        }
                    }
                    // Awaiting the finished download task rethrows any exception it ended with.
                    await downloadTask; // Observe any download error
                }
                else
                {
                    await downloadTask; // Wait for downloads to complete
                }

                return updatedCount;
            }
            finally
            {
                // Application updated...
                if (updatedCount > 0)
                {
                    // The cache is rewritten only when something was actually installed.
                    await SaveAppsLocalAsync();
                }

                EndSystemRestorePoint(systemRestoreDescription);

                IsApplyingUpdates = false;

                SetTooltipUpdates();

                if (!autoApplyAllUpdates)
                {
                    WpfHelper.Invoke(() =>
                    {
                        // The window is restored only if this run minimised it, that is, when
                        // MinimizeOnInstall is set and the window was not already minimised.
                        if (Settings.MinimizeOnInstall && orgWindowsState != WindowState.Minimized)
                        {
                            if (Application.Current?.MainWindow != null)
                            {
                                Application.Current.MainWindow.WindowState = orgWindowsState;
                            }
                        }
                    }, DispatcherPriority.Normal);
                }
            }
        }





        /// <summary>
        /// Can submit apps to the central library.
        /// </summary>
        public bool CanSubmitApps
        {
            // Submitting needs a non-empty list and installer data that is loaded, not empty, and
            // not being fetched at the moment.
            get => Apps.Count > 0 && !SWInstallsCache.IsBusy && SWInstallsCache.SoftwareInstalls?.Any() == true;
        }

        private RelayCommand? _submitAppCommand;

        /// <summary>
        /// Enabled when the selected app may be submitted and CanSubmitApps holds; SelectedApp is
        /// read when the command runs.
        /// </summary>
        public RelayCommand SubmitAppCommand => _submitAppCommand
            ?? (_submitAppCommand = new RelayCommand(async () => { await OpenSubmitAppAsync(SelectedApp); }, () => (SelectedApp?.CanSubmitApp ?? false) && CanSubmitApps));



        /// <summary>
        /// Submitting an app to the central library begins here.
        /// </summary>
        public async Task OpenSubmitAppAsync(TItem? appViewModel)
        {
            if (appViewModel == null) return;

            try
            {
                // Settings are created on demand because the closing handler writes the submitted
                // id and time into them.
                if (appViewModel.AppSettings == null)
                {
                    appViewModel.AppSettings = new LocalAppSettings();
                }

                // The main view model from the service container is asked to ensure a logged-in
                // user; when it returns false, no dialog is opened.
                if (!await Ioc.Default.GetRequiredService<MainViewModel>().EnsureUserLoggedIn(true))
                    return;

                var submitAppVM = new SubmitAppViewModel(Logger, appViewModel, Settings, SWInstallsCache.Categories, SWInstallsCache.LicenseTypes, appViewModel);
                // The dialog is shown in the host named "DialogRoot". On opening it receives the
                // app and starts loading its submission data; on closing, the result is recorded
                // only for a real submission, not for a read-only view.
                await DialogHost.Show(submitAppVM, "DialogRoot", new DialogOpenedEventHandler((sender, args) =>
                {
                    submitAppVM.CurrentApp = appViewModel;
                    submitAppVM.RunSumbitGet();
                }),
                new DialogClosingEventHandler((sender, args) =>
                {
                    // Submitted
                    if (submitAppVM.IsSubmitted && submitAppVM.IsReadOnly == false)
                    {
                        // GetValueOrDefault stores 0 when no id came back.
                        appViewModel.AppSettings.SubmittedUid = submitAppVM.SubmittedUid.GetValueOrDefault();
                        appViewModel.AppSettings.SubmittedTime = DateTime.Now;
                        appViewModel.RaiseAppSettingsChanged();
                        appViewModel.SWStatus.SetStatus(SWPackageStatus.SubmittedOnline, "Submitted");
                        MessageBoxExtensions.ShowInfoBox($"Thank you for contributing by submitting {appViewModel.DisplayName}.\r\n\r\nYour karma was just upgraded to the next level! :-)", "Submit application");
                    }
                }));
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }



        #endregion Update Apps





        #region Uninstall Apps

        private RelayCommand? _uninstallCommand;

        public RelayCommand UninstallCommand
        {
            get
            {
                // Enabled when idle and at least one app is checked.
                return _uninstallCommand
                    ?? (_uninstallCommand = new RelayCommand(async () => { await UninstallSelectedAppsAsync(); }, () => !IsBusy && CheckedApps.Any()));
            }
        }


        async Task UninstallSelectedAppsAsync()
        {
            // Re-entry guard; an empty checked list throws, although the command's CanExecute
            // already requires at least one checked app.
            if (IsUninstalling) return;

            var processed = 0;
            var count = 0;
            var uninstallList = CheckedApps;


            if (uninstallList.Count == 0)
                throw new ArgumentOutOfRangeException(nameof(CheckedApps), "No apps to uninstall!");

            // If any selected app is portable, the whole batch uses delete wording; for example,
            // two installed apps plus one portable app produce "Are you sure you want to delete 3
            // applications?".
            bool isPortable = uninstallList.Any(is_portable => is_portable.IsPortable); // If any of them are portable...
            string uninstall = isPortable ? "delete" : "uninstall";
            string uninstallPCase = uninstall.ToTitleCase()!;
            string uninstalling = isPortable ? "Deleting" : "Uninstalling";
            string uninstalled = isPortable ? "deleted" : "uninstalled";

            string confirmMsg = $"Are you sure you want to {uninstall} {uninstallList.Count} applications?\n";
            foreach (var app in uninstallList)
            {
                confirmMsg += app.AppDisplayName + "\n";
            }
            // The confirmation is shown in silent mode or for portable apps, where the uninstaller
            // itself will not ask. Any answer other than Yes aborts.
            if (Settings.UninstallSilent || isPortable)
            {
                // The prompt runs on the UI thread and returns true when the answer is not Yes,
                // which ends the method before any state changes.
                if (WpfHelper.Invoke<bool>(() =>
                {
                    return MessageBox.Show(confirmMsg.TrimEnd(), uninstallPCase, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes;
                }, DispatcherPriority.Normal)) return;
            }

            // The busy flag and a new cancel source are set only after confirmation, so declining
            // leaves nothing to clean up.
            IsUninstalling = true;
            NewCancelSource();
            try
            {
                await Task.Run(async () =>
                {
                    var ct = CancelSource.Token;

                    SetTooltipStatus($"{uninstalling}...");
                    foreach (var update in uninstallList)
                    {
                        update.SWStatus.SetStatus(SWPackageStatus.Matched_WaitingToInstall, "Waiting to " + uninstall + "...");
                    }

                    if (Settings.AutoSortAppsByUpdates)
                    {
                        OnSortAppsByStatus();
                    }

                    foreach (var app in uninstallList)
                    {
                        ct.ThrowIfCancellationRequested();
                        // count numbers the apps attempted and processed counts those whose
                        // uninstall returned true; for example, 3 attempted with 2 successes gives
                        // "Uninstall completed, 2 of 3 apps uninstalled".
                        SetInfo(uninstallList.Count == 1 ? $"{uninstalling}..." : $"{uninstalling} {++count} of {uninstallList.Count} apps...", string.Empty);

                        // Portable apps are removed silently; others follow the UninstallSilent
                        // setting. UninstallMode.None is passed for each app.
                        if (await UninstallAppAsync(app, UninstallMode.None, !isPortable ? Settings.UninstallSilent : true))
                        {
                            processed++;
                        }
                    }

                    SetInfo(uninstallList.Count == 1 ? $"{uninstallPCase} completed" : $"{uninstallPCase} completed, {processed} of {uninstallList.Count} apps {uninstalled}", string.Empty, true);

                }, CancelSource.Token);

            }
            catch (Exception ex)
            {
                // On cancellation the message reports how many apps finished, and apps still
                // waiting are marked cancelled; other errors are reported as they are.
                if (CancelSource?.IsCancellationRequested ?? false)
                {
                    SetWarn(uninstallList.Count == 1 ? $"{uninstallPCase} cancelled" : $"{uninstallPCase} cancelled, {processed} of {uninstallList.Count} apps {uninstalled}", string.Empty);
                    // Reset status
                    foreach (var app in uninstallList.Where(x => x.SWStatus.Status == SWPackageStatus.Matched_WaitingToInstall))
                    {
                        app.SWStatus.SetSWCancelled();
                    }
                }
                else
                {
                    SetError(ex);
                }
            }
            finally
            {
                DisposeCancelSource();
                IsUninstalling = false;
                SetTooltipUpdates();
            }
        }

        #endregion Uninstall Apps




        #region Extra



        protected override void ExportListToCsv(IEnumerable<TItem> list, string fileName, bool append)
        {
            // Both exports sort by display name before writing; the CSV export can append to an
            // existing file.
            list
                .OrderBy(x => x.AppDisplayName)
                .ExportListToCsv(fileName, append);
        }

        protected override void ExportListToExcel(IEnumerable<TItem> list, string fileName)
        {
            list
                .OrderBy(x => x.AppDisplayName)
                .ExportListToExcel(fileName);
        }

        /// <summary>
        /// Example: 2 of 5 updates checked gives "Updates: 2 / 5 Download Size: " followed by the
        /// checked apps' formatted download total.
        /// </summary>
        public override string ToolbarUpdatesText => $"Updates: {CheckedAppsWithUpdates.Count} / {AppsWithUpdates.Count} Download Size: {CheckedDownloadFileSize}";



        #endregion Extra


    }
}
