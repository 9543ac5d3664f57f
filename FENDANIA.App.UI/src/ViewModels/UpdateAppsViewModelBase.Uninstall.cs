/*
 * Removes or deletes a chosen set of app rows as one foreground operation, and refreshes update
 * results on copies of apps. The removal sets IsUninstalling, opens an operation session per row
 * and picks its status texts by whether any row is portable. It requests administrator access at
 * most once, then runs each row's removal as a concurrent task that records its outcome in the
 * shared foreground session. Its finally block releases per-request administrator access, settles
 * rows still showing progress, disposes every session and clears IsUninstalling. The two private
 * helpers run an update fetch on staging copies of apps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Services;

namespace FENDANIA.App.UI.ViewModels;

public abstract partial class UpdateAppsViewModelBase<TItem> : SWAppsViewModelBase<TItem>, IUpdateAppsViewModelBase<TItem>, IAppRowHost, ILocalAppRowHost,
    FENDANIA.App.UI.Services.IAutomaticUpdateRunTarget, IUpdateAppsNameOrderViewModel
    where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
    {
enum UpdateCheckOrigin
{
 InitialAutomatic,
 ExplicitManual,
 LaterAutomatic
}

 /// <summary>
 /// A null list throws; an empty list or a removal already running returns false at once. Otherwise
 /// the result is true only when the foreground outcome is Completed.
 /// </summary>
 public async Task<bool> RequestUninstallSelectedAsync(IReadOnlyList<TItem> uninstallList, string optionId)
 {
  ArgumentNullException.ThrowIfNull(uninstallList);
  if (IsUninstalling || uninstallList.Count == 0)
   return false;

  // One portable row makes the whole batch a deletion, so texts, operation kind and UninstallMode
  // all switch, even for non-portable rows.
  bool isPortable = uninstallList.Any(x => x.IsPortable);
  // Keys use reference identity, so rows that compare equal by value stay separate; the same row
  // listed twice makes ToDictionary throw.
  Dictionary<TItem,bool> administratorRequirements =
   uninstallList.ToDictionary<TItem,TItem,bool>(app => app, RequiresAdministratorRemoval, ReferenceEqualityComparer.Instance);
  // Any selection of two or more rows is passed as a batch, whatever each row needs.
  bool isAdministratorBatch = uninstallList.Count > 1;
  string progressing = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.Deleting") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.Uninstalling");
  string progressingLog = isPortable ? "Deleting" : "Uninstalling";
  string waiting = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.WaitingToDelete") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.WaitingToUninstall");
  string completedSingle = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteCompleted") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallCompleted");
  string cancelledSingle = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteCancelled") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallCancelled");
  // Multi-item texts need counts, so only their keys are chosen here and they are formatted
  // further down.
  string progressMultipleKey = isPortable ? "Status.DeletingProgressMultiple" : "Status.UninstallingProgressMultiple";
  string completedMultipleKey = isPortable ? "Status.DeleteCompletedMultiple" : "Status.UninstallCompletedMultiple";
  string cancelledMultipleKey = isPortable ? "Status.DeleteCancelledMultiple" : "Status.UninstallCancelledMultiple";
  string failedMultipleKey = isPortable ? "Status.DeleteFailedMultiple" : "Status.UninstallFailedMultiple";
  string mixedMultipleKey = isPortable ? "Status.DeleteMixedMultiple" : "Status.UninstallMixedMultiple";

  // Set before the first await, so a second call made meanwhile returns false at the check above.
  IsUninstalling = true;
  AppOperationKind operationKind = isPortable ? AppOperationKind.Delete : AppOperationKind.Uninstall;
  // Each row gets its own session here, and all of them are disposed in the outer finally.
  Dictionary<TItem,AppOperationSession> operations = uninstallList.ToDictionary(app => app, app => app.SWStatus.BeginOperation(operationKind));
  ForegroundOperationResult? operationResult = null;
  FENDANIA.App.UI.Services.AdministratorAccessResolution? administratorAccess = null;
  try
  {
   operationResult = await RunForegroundOperationAsync(new ForegroundOperationDefinition(
    owner: GetType().Name + "." + (isPortable ? "Delete" : "Uninstall"),
    intent: isPortable ? ForegroundOperationIntent.Delete : ForegroundOperationIntent.Uninstall,
    activeStatus: progressing,
    completedStatus: uninstallList.Count == 1
     ? completedSingle
     : ZalnoRia.Core.WPF.Localization.Loc.Get(completedMultipleKey,uninstallList.Count,uninstallList.Count),
    cancelledStatus: uninstallList.Count == 1
     ? cancelledSingle
     : ZalnoRia.Core.WPF.Localization.Loc.Get(cancelledMultipleKey,0,uninstallList.Count),
    failedStatus: uninstallList.Count == 1
     ? isPortable
      ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteNotCompleted")
      : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallNotCompleted")
     : ZalnoRia.Core.WPF.Localization.Loc.Get(failedMultipleKey,uninstallList.Count),
    terminalFailureExpectation: FENDANIA.App.UI.Diagnostics.FailureExpectation.UnexpectedProductFailure,
    mixedStatus: ZalnoRia.Core.WPF.Localization.Loc.Get(mixedMultipleKey,0,0,0,uninstallList.Count),
    itemIds: uninstallList.Select(GetForegroundOperationItemId),
    // Only the completed text counts the removals; other outcomes keep their status text.
    terminalStatusFactory: result =>
    {
     if (result.Outcome != ForegroundOperationOutcome.Completed)
      return null!;
     // Example: 5 rows with 3 completed format the multi-item key with (3, 5).
     return uninstallList.Count == 1
       ? completedSingle
       : ZalnoRia.Core.WPF.Localization.Loc.Get(completedMultipleKey,result.Counts.Completed,uninstallList.Count);
    }), async (session, _) =>
    {
     // Administrator access is requested once for the whole batch, and only when at least one app
     // needs it; otherwise it stays null and the apps run without it.
     if (uninstallList.Any(administratorRequirements.GetValueOrDefault))
      administratorAccess = await ResolveRemovalAdministratorAccessAsync(session.Token).ConfigureAwait(true);

     // Each Task.Run starts at once, so the rows are removed concurrently and the loop only queues
     // them.
     List<Task> operationTasks = [];
     foreach(TItem app in uninstallList)
     {
      // Rows after the point of cancellation are never started and are settled in the outer
      // finally.
      session.Token.ThrowIfCancellationRequested();
      AppOperationSession operation = operations[app];
      app.SWStatus.SetStatus(SWPackageStatus.Queued,waiting);
      // If the token is already cancelled here, the body never runs, and the row is left to the
      // outer finally.
      Task operationTask = Task.Run(async () =>
      {
       string itemId = GetForegroundOperationItemId(app);
       try
       {
        app.SWStatus.SetOperation(AppOperationState.Processing);
        app.SWStatus.StatusText = progressing;
        // The page runs the removal; apps that need administrator rights get the batch's access.
        AppRemovalResult result = await UninstallAppAsync(
         app,
         isPortable ? ZalnoRia.InstalledApps.UninstallMode.Delete : ZalnoRia.InstalledApps.UninstallMode.Uninstall,
         optionId,
         operation,
         administratorRequirements.GetValueOrDefault(app) && administratorAccess is not null
          ? administratorAccess
          : FENDANIA.App.UI.Services.AdministratorAccessResolution.NotRequired,
         isAdministratorBatch,
         session.Token).ConfigureAwait(false);
        // A removal that returns after cancellation is counted as cancelled by the catch below,
        // not by its result.
        session.Token.ThrowIfCancellationRequested();
        switch (result)
        {
         case AppRemovalResult.Completed:
          UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,AppOperationState.Completed,completedSingle);
          session.RecordItemCompleted(itemId);
          break;
         case AppRemovalResult.Cancelled:
          UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,AppOperationState.Cancelled,cancelledSingle);
          session.RecordItemCancelled(itemId);
          break;
         default:
          // The row's own exception, when it has one, is the failure reported for the item.
          UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,AppOperationState.Error,isPortable
           ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteNotCompleted")
           : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallNotCompleted"));
          // Example: a failed row with no stored exception reports "Uninstalling did not complete
          // for '<name>'.".
          session.RecordItemFailed(itemId,app.SWStatus.LastException
           ?? new InvalidOperationException(progressingLog + " did not complete for '" + app.AppDisplayName + "'."));
          break;
        }
       }
       catch(System.OperationCanceledException)
       {
        UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,AppOperationState.Cancelled,cancelledSingle);
        session.RecordItemCancelled(itemId);
       }
       finally
       {
        // Ensures every row ends in a final state, even when the task throws before an outcome
        // is recorded.
        if(app.SWStatus.IsOperationInProgress())
         UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,AppOperationState.Error,
          ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UnexpectedSoftwareOperationFailure"));
       }
      },session.Token);

      operationTasks.Add(operationTask);
     }

     // WhenAll rethrows any exception a task did not catch, and the finally inside the task has
     // already marked that row as an error.
     await Task.WhenAll(operationTasks);
     // Cancellation that arrived while the last tasks finished still ends the run as cancelled.
     session.Token.ThrowIfCancellationRequested();
    },default).ConfigureAwait(true);
  }
  finally
  {
   // Null means no access was requested; access whose host lifetime is not Request is not released
   // here.
   if (administratorAccess?.HostLifetime == FENDANIA.PrivilegedOperations.PrivilegedHostLifetime.Request)
    await ReleaseRemovalAdministratorBatchAsync().ConfigureAwait(true);

   foreach (var (app, operation) in operations)
   {
    // Rows still in progress after the run ended are set to Cancelled or Failed according to
    // the overall outcome, so no row is left showing progress.
    if(app.SWStatus.IsOperationInProgress())
    {
      // Example: a Cancelled outcome gives the cancelled text and state; any other outcome, or no
      // result because the runner threw, gives the not-completed text and Error.
      app.SWStatus.StatusText = operationResult?.Outcome == ForegroundOperationOutcome.Cancelled
       ? cancelledSingle
       : isPortable
        ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteNotCompleted")
        : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallNotCompleted");
      UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,
       operationResult?.Outcome == ForegroundOperationOutcome.Cancelled ? AppOperationState.Cancelled : AppOperationState.Error);
     }

    // Each session is disposed whether its row was settled here or not.
    operation.Dispose();
   }
   IsUninstalling = false;
   // Runs after the flag is cleared, so the update availability it reports no longer sees the
   // removal as running.
   NotifyUpdateAvailabilityChanged();
  }

  return operationResult?.Outcome == ForegroundOperationOutcome.Completed;
 }

 /// <summary>
 /// Fetches update results into copies made by CreateSilentStagingCopy, keyed by AppKey, so an
 /// AppKey listed twice throws. The returned application has callbacks that do nothing, plus
 /// CaptureUpdateCheckRequest.
 /// </summary>
 private async Task<UpdateResultApplication<TItem>> RefreshUpdatesAfterOperationAsync(IReadOnlyList<TItem> apps,SWUpdateCheckResult result,
  UpdateRefreshReason reason,CancellationToken ct)
 {
  Dictionary<System.Guid,TItem> stages = apps.ToDictionary(app => app.AppKey,CreateSilentStagingCopy);
  // The same fetch as the preview refresh below, except that its last two flags are true.
  await FetchAppsUpdatesResultAsync(stages.Values.ToList(),result,null,false,true,
   true,ct).ConfigureAwait(true);
  return new UpdateResultApplication<TItem>((_,_) => Task.CompletedTask,_ =>
  {
  },CaptureUpdateCheckRequest);
 }

 private async Task<UpdateResultApplication<TItem>?> RunSilentUpdatePreviewRefreshCoreAsync(
  IReadOnlyList<TItem> apps,SWUpdateCheckResult result,UpdateRefreshReason reason,CancellationToken ct)
 {
  // Works on staging copies in the same way as the refresh above, and returns the same kind of
  // application with callbacks that do nothing.
  Dictionary<System.Guid,TItem> stages = apps.ToDictionary(app => app.AppKey,CreateSilentStagingCopy);
  await FetchAppsUpdatesResultAsync(stages.Values.ToList(),result,null,false,false,false,ct).ConfigureAwait(true);
  return new UpdateResultApplication<TItem>((_,_) => Task.CompletedTask,_ =>
  {
  },CaptureUpdateCheckRequest);
 }
}
