/*
 * Applies a catalog update-check result to the app rows and runs the reviewed batch removal flow.
 * FetchAppsUpdatesResultAsync filters the eligible rows and fetches a result when none is passed
 * in. It then writes each row's submission and installer and, unless the run is silent or side
 * effects are off, refreshes related rows, raises notifications and saves local state.
 * UninstallAppsListAsync shows a batch review and waits for the answer. It then either runs a
 * single-item action, or unchecks unconfirmed rows and removes the confirmed ones while their
 * display ranks sit in _confirmedBatchRanks.
 */
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZalnoRia.Core.WPF.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.Downloader.AppHttpClient;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace FENDANIA.App.UI.ViewModels
{
    public abstract partial class UpdateAppsViewModelBase<TItem> : SWAppsViewModelBase<TItem>, IUpdateAppsViewModelBase<TItem>, ILocalAppRowHost, IAutomaticUpdateRunTarget, IUpdateAppsNameOrderViewModel where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
    {
        public async Task FetchAppsUpdatesResultAsync(List<TItem> appList, SWUpdateCheckResult appUpdatesCheck = null, Action<int>? verificationDataFetch = null, bool markSuccessfulRows = false, bool isSilentMaintenance = false, bool applyVisibleSideEffects = true, CancellationToken ct = default)
        {
            try
            {
                // Nothing happens, not even a save, unless updates were checked before or a result
                // is supplied.
                if (HasUpdatesBeenChecked || appUpdatesCheck != null)
                {
                    // Captured before the null list is replaced by all of Apps; only a
                    // whole-collection run may mark updates as checked.
                    var listWasInitiallyNull = appList == null;

                    // Ineligible rows are dropped here, so they keep their previous Submission and
                    // SoftwareInstaller.
                    appList = (appList ?? Apps.ToList()).Where(IsEligibleForUpdateCheck).ToList();
                    // If the fetch returns null, the rows stay untouched but the side-effect block
                    // below still runs.
                    if (appUpdatesCheck == null)
                        appUpdatesCheck = await GetUpdatesResultAsync(appList, ct);
                    if (appUpdatesCheck != null)
                    {
                        var submissions = appUpdatesCheck.Submissions;
                        // Each eligible row is overwritten, so a row missing from Submissions
                        // loses any submission it held.
                        foreach (var app in appList)
                            if (submissions.TryGetValue(app.AppKey, out SWAppSubmission submission)) app.Submission = submission;
                            else app.Submission = null;

                        var appUpdates = appUpdatesCheck.Matches;
                        // A null Matches map sets every eligible row's installer to null.
                        foreach (var app in appList)
                            app.SoftwareInstaller = appUpdates?.GetValueOrDefault(app.AppKey);
                        AddNewUpdates(appList);
                        // Silent maintenance awaits enrichment of the applied updates instead of
                        // doing the visible refresh below.
                        if (isSilentMaintenance) await CompleteAppliedUpdateEnrichmentAsync(appList, ct);

                        if (!isSilentMaintenance && applyVisibleSideEffects)
                        {
                            UpdateRelatedAppRows(appUpdatesCheck, null);
                        }
                    }

                    // These steps run after the rows were already updated, so their failures are
                    // logged and swallowed rather than reaching the outer catch.
                    try
                    {
                        if (!isSilentMaintenance && applyVisibleSideEffects)
                        {
                            if (listWasInitiallyNull && Settings.AppsUpdatesAutoCheck) SetUpdatesChecked();
                            NotifyUpdateAvailabilityChanged();
                            RaiseAppChanged();

                            await SaveAppsLocalAsync(); // await to ensure it's saved before returning
                        }
                    }
                    catch (Exception ex)
                    {
                        var occurrence = FailureOccurrence.For(ex);
                        if (CurrentForegroundOperation == null)
                        {
                            PublishStatus(
                                StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                                StatusFieldChange.Preserve,
                                StatusPresentationTone.Error,
                                occurrenceId: occurrence.Id);
                        }

                        OccurrenceLogger.TryLogOccurrence(
                            Logger,
                            occurrence,
                            LogLevel.Error,
                            QuickInstallerEventIds.UnexpectedProductFailure,
                            ex,
                            "Applying update-result presentation side effects failed after the catalog response was committed.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Silent runs only log, with no status message.
                if (isSilentMaintenance)
                {
                    OccurrenceLogger.TryLogOccurrence(
                        Logger,
                        FailureOccurrence.For(ex),
                        LogLevel.Error,
                        QuickInstallerEventIds.BackgroundReconciliation,
                        ex,
                        "Silent update-result reconciliation failed.");
                }
                else
                {
                    var occurrence = FailureOccurrence.For(ex);
                    // While a foreground operation is running, this branch neither publishes a
                    // status nor logs.
                    if (CurrentForegroundOperation == null)
                    {
                        PublishStatus(
                            StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                            StatusFieldChange.Preserve,
                            StatusPresentationTone.Error,
                            occurrenceId: occurrence.Id);

                        OccurrenceLogger.TryLogOccurrence(
                            Logger,
                            occurrence,
                            LogLevel.Error,
                            QuickInstallerEventIds.UnexpectedProductFailure,
                            ex,
                            "Applying update results failed outside a foreground operation.");
                    }
                }

                // Every failure before the inner block is rethrown to the caller after handling.
                throw;
            }
        }

        public async Task<bool> UninstallAppsListAsync(IReadOnlyList<TItem> removalItems)
        {
            // Returns false without opening a review when a removal is running, another review is
            // open or the list is empty.
            if (IsUninstalling || ActiveOperationBatchReview != null || removalItems.Count == 0)
                return false;

            // Each snapshot takes the icon from AppModelBase or PortableAppModel, otherwise null,
            // and records whether automatic removal is supported.
            var reviewItems = removalItems.Select(item => new OperationBatchReviewItemSnapshot(
                item.AppKey,
                item,
                item.AppDisplayName ?? item.AppName,
                item.DisplayVersion,
                item.Platform.ToString(),
                (item as AppModelBase)?.AppIcon ?? (item as PortableAppModel)?.AppIcon,
                SupportsAutomaticRemoval(item))).ToArray();

            // The predicate checks the live row, so an item counts as available only while it is
            // not busy and removal is still available; the review is disposed when the method
            // exits.
            using var review = new OperationBatchReviewModel(CreateRemovalReviewRequest(
                reviewItems,
                item => item.Source is TItem { IsBusy: false } source && IsRemovalAvailable(source)));
            ActiveOperationBatchReview = review;
            OperationBatchReviewResult result;
            try
            {
                result = await review.Completion;
            }
            finally
            {
                // Cleared in finally so that a faulted or canceled completion does not leave the
                // review marked active.
                ActiveOperationBatchReview = null;
            }

            if (!result.IsConfirmed)
                return false;

            var selectedActionId = result.SelectedActionId;
            // A selected action replaces removal and runs only when exactly one item came back,
            // its key still matches the snapshot identity, that same instance is still in Apps and
            // it is not busy; otherwise the result is false.
            if (selectedActionId is not null)
            {
                var firstItem = result.Items.Length == 1 ? result.Items[0] : null;
                var app = firstItem?.Source as TItem;
                var available = app is { } target && app.AppKey == firstItem!.Identity && Apps.Any(candidate => ReferenceEquals(candidate, target)) && !app.IsBusy;
                return available && await RunReviewActionAsync(app!, selectedActionId);
            }

            var confirmedItems = result.Items.Select(item => (TItem)item.Source).ToList();
            var confirmedSet = confirmedItems.ToHashSet(ReferenceEqualityComparer.Instance);
            // Rows the user dropped in the review are unchecked, and the rows are compared by
            // reference, so two equal-valued rows stay distinct.
            foreach (var item in removalItems.Where(candidate => !confirmedSet.Contains(candidate)))
                item.IsChecked = false;
            RefreshCheckedItems();

            // Ranks follow the confirmed order. For example, confirmed [B, A] gives B→0 and A→1,
            // keyed by instance.
            var confirmedDisplayOrder = confirmedItems
                .Select(static (item, index) => (Item: item, Rank: index))
                .ToDictionary<(TItem Item, int Rank), TItem, int>(static pair => pair.Item, static pair => pair.Rank, ReferenceEqualityComparer.Instance);
            _confirmedBatchRanks = confirmedDisplayOrder;
            try
            {
                return await RequestUninstallSelectedAsync(confirmedItems, result.OptionId);
            }
            finally
            {
                // Reset so that removals started outside this call do not see stale ranks.
                _confirmedBatchRanks = null;
            }
        }

        /// <summary>
        /// Removes the rows with the chosen option, without a review.
        /// </summary>
        public Task<bool> UninstallAppsListAsync(IReadOnlyList<TItem> uninstallList, string? optionId)
            => RequestUninstallSelectedAsync(uninstallList, optionId);
    }
}
