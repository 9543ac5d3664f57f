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

 public async Task<bool> RequestUninstallSelectedAsync(IReadOnlyList<TItem> uninstallList, string optionId)
 {
  // Throws when the list itself is null; an empty list, or a removal already in progress, returns
  // false without starting anything.
  ArgumentNullException.ThrowIfNull(uninstallList);
  if (IsUninstalling || uninstallList.Count == 0)
   return false;

  // A single portable entry switches the whole batch to delete wording and the Delete operation
  // kind, even when the other apps are installed ones.
  bool isPortable = uninstallList.Any(x => x.IsPortable);
  Dictionary<TItem,bool> administratorRequirements =
   uninstallList.ToDictionary(app => app, RequiresAdministratorRemoval, ReferenceEqualityComparer.Instance);
  // Set whenever more than one app is selected, whether or not any of them needs administrator
  // rights.
  bool isAdministratorBatch = uninstallList.Count > 1;
  string progressing = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.Deleting") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.Uninstalling");
  string progressingLog = isPortable ? "Deleting" : "Uninstalling";
  string waiting = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.WaitingToDelete") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.WaitingToUninstall");
  string completedSingle = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteCompleted") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallCompleted");
  string cancelledSingle = isPortable ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteCancelled") : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallCancelled");
  string progressMultipleKey = isPortable ? "Status.DeletingProgressMultiple" : "Status.UninstallingProgressMultiple";
  string completedMultipleKey = isPortable ? "Status.DeleteCompletedMultiple" : "Status.UninstallCompletedMultiple";
  string cancelledMultipleKey = isPortable ? "Status.DeleteCancelledMultiple" : "Status.UninstallCancelledMultiple";
  string failedMultipleKey = isPortable ? "Status.DeleteFailedMultiple" : "Status.UninstallFailedMultiple";
  string mixedMultipleKey = isPortable ? "Status.DeleteMixedMultiple" : "Status.UninstallMixedMultiple";

  // Set before any await so a second request arriving while this one runs is turned away by the
  // check above.
  IsUninstalling = true;
  AppOperationKind operationKind = isPortable ? AppOperationKind.Delete : AppOperationKind.Uninstall;
  // Every row's operation session starts before the foreground operation runs, so the finally
  // block can settle and dispose each one even when the run fails early.
  Dictionary<TItem,AppOperationSession> operations = uninstallList.ToDictionary(app => app, app => app.SWStatus.BeginOperation(operationKind));
  ForegroundOperationResult? operationResult = null;
  FENDANIA.App.UI.Services.AdministratorAccessResolution? administratorAccess = null;
  FENDANIA.App.UI.Services.AdministratorAccessProcessingException? administratorAccessFailure = null;
  bool administratorAccessResolutionAttempted = false;
  try
  {
   operationResult = await RunForegroundOperationAsync(new ForegroundOperationDefinition(
    operationId: GetType().Name + "." + (isPortable ? "Delete" : "Uninstall"),
    intent: isPortable ? ForegroundOperationIntent.Delete : ForegroundOperationIntent.Uninstall,
    title: progressing,
    successStatus: uninstallList.Count == 1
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
    failureExpectation: FENDANIA.App.UI.Diagnostics.FailureExpectation.UnexpectedProductFailure,
    mixedOutcomeStatus: ZalnoRia.Core.WPF.Localization.Loc.Get(mixedMultipleKey,0,0,0,uninstallList.Count),
    operationItemIds: uninstallList.Select(GetForegroundOperationItemId),
    successStatusFactory: result =>
    {
     return uninstallList.Count == 1
       ? completedSingle
       : ZalnoRia.Core.WPF.Localization.Loc.Get(completedMultipleKey,result.Summary.CompletedCount,uninstallList.Count);
    }), async (session, _) =>
    {
     // Administrator access is requested once for the whole batch, and only when at least one app
     // needs it; otherwise it stays null and no manager is passed on.
     if (uninstallList.Any(administratorRequirements.GetValueOrDefault))
     {
      administratorAccessResolutionAttempted = true;
      try
      {
       administratorAccess = await EnsureRemovalAdministratorBatchAsync(session.CancellationToken).ConfigureAwait(true);
      }
      catch(System.Exception ex) when(ex is not System.OperationCanceledException)
      {
       administratorAccessFailure = FENDANIA.App.UI.Services.AdministratorAccessFailure.Processing(
        FENDANIA.App.Models.QIActionType.Uninstall,
       ex);
       throw;
      }
     }

     List<Task> operationTasks = [];
     foreach(TItem app in uninstallList)
     {
      // Checked before each app is queued, so a cancellation partway through the loop leaves later
      // apps unstarted; their rows are settled in the outer finally.
      session.CancellationToken.ThrowIfCancellationRequested();
      AppOperationSession operation = operations[app];
      // The apps run concurrently; shared state must be reached only through the session and each
      // app's own operation.
      Task operationTask = Task.Run(async () =>
      {
       try
       {
        operation.MarkRunning();
        if(administratorRequirements.GetValueOrDefault(app))
         await app.StopRunningApplicationsAsync(operation,progressing,waiting,progressingLog,session.CancellationToken).ConfigureAwait(false);
        session.CancellationToken.ThrowIfCancellationRequested();
        ForegroundOperationItemResult outcome;
        try
        {
         if(administratorRequirements.GetValueOrDefault(app))
          app.ConfigureElevatedRemovalExecution(administratorAccess!);

         var result = await app.RunCoreAsync(optionId,operation.ProgressReporter,session.CancellationToken,administratorAccess?.Manager).ConfigureAwait(false);
         session.CancellationToken.ThrowIfCancellationRequested();
         // The failure is passed on only when this operation owns a terminal failure and has a
         // message; that message replaces the one on the app's failure.
         FENDANIA.App.UI.Views.V1.Operations.ForegroundOperationFailure? operationFailure =
          operation.State == AppOperationState.Failed
           && operation.OwnsTerminalFailure
           && !string.IsNullOrWhiteSpace(operation.Information)
           && app.OperationFailure is not null
            ? app.OperationFailure with { Message = operation.Information }
            : null;
         if (result)
         {
          operation.Complete(
           AppOperationCompletionOutcome.Completed,
           administratorRequirements.GetValueOrDefault(app)
            ? result.RestartRequired
              ? EvaluationProperty.AdministratorRequiredRestartRequired
              : EvaluationProperty.AdministratorRequired
            : result.RestartRequired
             ? EvaluationProperty.RestartRequired
             : null,
           completedSingle);
          if (app is FENDANIA.App.UI.Services.ISWAppactionTarget target)
          {
           FENDANIA.App.Web.Models.V1.SWAppactionResult? actionResult = target.TakeSoftwareActionResult();
           if (actionResult is not null)
           {
            SemanticVersion? installedVersion = null;
            string? versionError = null;
            // An unparsable version reported by the server does not fail the removal; the parse
            // error travels with the result instead.
            if (!string.IsNullOrWhiteSpace(actionResult.InstalledVersion))
            {
             try
             {
              installedVersion = SemanticVersion.Parse(actionResult.InstalledVersion);
             }
             catch (ArgumentException ex)
             {
              versionError = ex.Message;
             }
             catch (FormatException ex)
             {
              versionError = ex.Message;
             }
            }

            outcome = new ForegroundOperationItemResult(
             app,
             operation.State,
             operation.Information,
             operationFailure,
             null,
             installedVersion,
             actionResult,
             versionError);
           }
           else
           {
            outcome = new ForegroundOperationItemResult(
             app,
             operation.State,
             operation.Information,
             operationFailure);
           }
          }
          else
           outcome = new ForegroundOperationItemResult(
            app,
            operation.State,
            operation.Information,
            operationFailure);
         }
         else
         {
          // A false result is treated as a cancellation. States already Completed, Failed or
          // Stopped are kept as they are rather than overwritten with Cancelled.
          if(operation.State == AppOperationState.Running ||
           operation.State == AppOperationState.WaitingForUser ||
           operation.State == AppOperationState.Stopped)
           operation.Stop(cancelledSingle);
          AppOperationState cancelledState =
           operation.State switch
           {
            AppOperationState.Completed => AppOperationState.Completed,
            AppOperationState.Failed => AppOperationState.Failed,
            AppOperationState.Stopped => AppOperationState.Stopped,
            _ => AppOperationState.Cancelled
           };
          outcome = new ForegroundOperationItemResult(
           app,
           cancelledState,
           operation.Information,
           operationFailure);
         }
        }
        catch(System.OperationCanceledException)
        {
         if(operation.State == AppOperationState.Running ||
          operation.State == AppOperationState.WaitingForUser ||
          operation.State == AppOperationState.Stopped)
          operation.Stop(cancelledSingle);
         AppOperationState cancelledState =
          operation.State switch
          {
           AppOperationState.Completed => AppOperationState.Completed,
           AppOperationState.Failed => AppOperationState.Failed,
           AppOperationState.Stopped => AppOperationState.Stopped,
           _ => AppOperationState.Cancelled
          };
         // No failure is attached to a cancelled outcome.
         outcome = new ForegroundOperationItemResult(
          app,
          cancelledState,
          operation.Information,
          null);
        }
        // The session decides what each item outcome means for the batch: it may cancel the
        // remaining items or turn a managed failure into a cancellation of this task.
        ForegroundItemTerminalDecision terminalDecision = session.RecordItemOutcome(app,outcome);
        if(terminalDecision.ImmediateCancellationRequested)
         session.Cancel();
        if(terminalDecision.ManagedFailure is not null)
         throw new System.OperationCanceledException();
       }
       finally
       {
        // Ensures every operation ends in a final state, even when the task throws before an
        // outcome is recorded.
        if(!operation.IsFinal)
         operation.Fail(
          ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UnexpectedSoftwareOperationFailure"),
         UnexpectedOperationFailureDetail);

        if(!operation.IsFinal)
         UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,AppOperationState.Failed,operation.Information);
       }
      },session.CancellationToken);

      operationTasks.Add(operationTask);
     }

     // Awaiting all tasks lets each one record its outcome before cancellation is checked for the
     // whole batch.
     await Task.WhenAll(operationTasks);
     session.CancellationToken.ThrowIfCancellationRequested();
    },default).ConfigureAwait(true);
  }
  finally
  {
   // Only a host whose lifetime is tied to this request is released here; hosts with other
   // lifetimes stay running.
   if (administratorAccess?.HostLifetime == FENDANIA.PrivilegedOperations.PrivilegedHostLifetime.Request)
    await ReleaseRemovalAdministratorBatchAsync().ConfigureAwait(true);

   foreach (var (app, operation) in operations)
   {
    // Rows still marked Running after the run ended are set to Cancelled or Failed according to
    // the overall outcome, so no row is left showing progress.
    if(app.SWStatus.OperationState == AppOperationState.Running)
    {
      app.SWStatus.StatusText = operationResult?.Outcome == ForegroundOperationOutcome.Cancelled
       ? cancelledSingle
       : isPortable
        ? ZalnoRia.Core.WPF.Localization.Loc.Get("Status.DeleteNotCompleted")
        : ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UninstallNotCompleted");
      UpdateAppsViewModelBase<TItem>.FinishRowOperation(app,
       operationResult?.Outcome == ForegroundOperationOutcome.Cancelled ? AppOperationState.Cancelled : AppOperationState.Failed);
     }

    operation.Dispose();
   }
   // Cleared only after every row has been settled, and the change is announced after that, so
   // update availability is read from final states.
   IsUninstalling = false;
   NotifyUpdateAvailabilityChanged();
  }

  return operationResult?.Outcome == ForegroundOperationOutcome.Completed;
 }

 private async Task<UpdateResultApplication<TItem>> RefreshUpdatesAfterOperationAsync(IReadOnlyList<TItem> apps,SWUpdateCheckResult result,
  UpdateRefreshReason reason,CancellationToken ct)
 {
  // Updates are checked on silent staging copies, so the listed rows themselves are left
  // untouched. Apps with the same AppKey make ToDictionary throw.
  Dictionary<System.Guid,TItem> stages = apps.ToDictionary(app => app.AppKey,CreateSilentStagingCopy);
  await RefreshUpdatesCore(stages.Values.ToList(),result,false,true,ct,
   true).ConfigureAwait(true);
  // The apply and callback delegates do nothing, so using this result only builds requests; it
  // changes no rows.
  return new UpdateResultApplication<TItem>((_,_) => Task.CompletedTask,_ =>
  {
  },app => new FENDANIA.Models.Shared.V1.AppSoftwareRequest(
   app.AppKey,
   app.Id,
   FENDANIA.Models.Shared.SoftwareLicenseType.None,differentUrlName:UrlName));
 }

 private async Task<UpdateResultApplication<TItem>?> RunSilentUpdatePreviewRefreshCoreAsync(
  IReadOnlyList<TItem> apps,SWUpdateCheckResult result,UpdateRefreshReason reason,CancellationToken ct)
 {
  Dictionary<System.Guid,TItem> stages = apps.ToDictionary(app => app.AppKey,CreateSilentStagingCopy);
  // Unlike RefreshUpdatesAfterOperationAsync, this passes false for both trailing flags.
  await RefreshUpdatesCore(stages.Values.ToList(),result,false,false,ct,false).ConfigureAwait(true);
  return new UpdateResultApplication<TItem>((_,_) => Task.CompletedTask,_ =>
  {
  },app => new FENDANIA.Models.Shared.V1.AppSoftwareRequest(
   app.AppKey,
   app.Id,
   FENDANIA.Models.Shared.SoftwareLicenseType.None,differentUrlName:UrlName));
 }
}
