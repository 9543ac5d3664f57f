/*
 * Keeps a row's update verdict, running operation and pending restart apart, and derives a single
 * PresentedStatus whenever any of them changes. Each setter stores its value, notifies it and
 * calls UpdatePresentedStatus. That method picks the restart, else any operation other than None,
 * else the update state, and notifies only when the result differs. A stale flag keeps an earlier
 * verdict visible while marking it for a new check. ApplyDetachedUpdateOutcome copies only the
 * update axis from a staged copy, so operations and the restart keep their live values.
 */
namespace FENDANIA.App.Models.ClientMessages;

/// <summary>
/// A row's status on three independent axes: the update verdict, the running operation and the
/// pending restart. PresentedStatus is the one with the highest precedence: restart, then
/// operation, then the update verdict.
/// </summary>
public class AppStatusModel : DetachableObservableObject
{
    /// <summary>
    /// A new row shows NotChecked until a check runs.
    /// </summary>
    private AppUpdateState _updateState = AppUpdateState.NotChecked;
    private AppOperationState _operationState = AppOperationState.None;
    private bool _hasPendingRestart;
    private bool _isUpdateVerdictStale;
    private bool _hasSuccessfulUpdateCheck;
    /// <summary>
    /// Cached so that PresentedStatus is notified only on a real change.
    /// </summary>
    private SWPackageStatus _presentedStatus = SWPackageStatus.NotChecked;

    public AppUpdateState UpdateState => _updateState;

    public AppOperationState OperationState => _operationState;

    public bool HasPendingRestart => _hasPendingRestart;

    /// <summary>True once a check answered for this row, until the check is invalidated.</summary>
    public bool HasSuccessfulUpdateCheck => _hasSuccessfulUpdateCheck;

    /// <summary>The shown verdict is from an earlier check and waits for a new one.</summary>
    public bool IsUpdateVerdictStale => _isUpdateVerdictStale;

    public SWPackageStatus PresentedStatus => _presentedStatus;

    /// <summary>
    /// None and end states such as Completed, Cancelled or Warning do not count as in progress.
    /// </summary>
    public bool IsOperationInProgress() => _operationState is AppOperationState.Queued or AppOperationState.Preparing
        or AppOperationState.Processing or AppOperationState.ProgressChanged;

    public void SetUpdate(AppUpdateState state)
    {
        // Unlike the other setters, this one notifies every time, even for an unchanged state.
        // NotChecked, Checking and DefinitionError do not count as a successful check; any other
        // state, such as UpToDate or Ignored, does.
        _updateState = state;
        _hasSuccessfulUpdateCheck = state is not (AppUpdateState.NotChecked or AppUpdateState.Checking or AppUpdateState.DefinitionError);
        OnPropertyChanged(nameof(UpdateState));
        OnPropertyChanged(nameof(HasSuccessfulUpdateCheck));
        UpdatePresentedStatus();
    }

    public void SetOperation(AppOperationState state)
    {
        // Setting the current state again does nothing.
        if (_operationState == state)
        {
            return;
        }
        _operationState = state;
        OnPropertyChanged(nameof(OperationState));
        UpdatePresentedStatus();
    }

    /// <summary>The entry of the SWPackageStatus adapter into the operation axis.</summary>
    public void SetOperationForCompatibility(AppOperationState state) => SetOperation(state);

    public void SetSWCancelled() => SetOperation(AppOperationState.Cancelled);

    public void SetPendingRestart(bool pending)
    {
        if (_hasPendingRestart == pending)
        {
            return;
        }
        // Restart outranks everything in PresentedStatus, so while it is pending it hides any
        // operation or update status.
        _hasPendingRestart = pending;
        OnPropertyChanged(nameof(HasPendingRestart));
        UpdatePresentedStatus();
    }

    /// <summary>Keeps the shown verdict but marks it stale, so the next refresh checks again.</summary>
    public void InvalidateUpdateCheck()
    {
        _hasSuccessfulUpdateCheck = false;
        OnPropertyChanged(nameof(HasSuccessfulUpdateCheck));
        // Only an existing verdict is marked stale; NotChecked and Checking have nothing earlier
        // to show. DefinitionError counts as a verdict here, although SetUpdate does not treat it
        // as a successful check.
        SetStale(_updateState is not (AppUpdateState.NotChecked or AppUpdateState.Checking));
    }

    public void ClearUpdateVerdictStale() => SetStale(false);

    /// <summary>Takes the update axis of a detached copy; the operation and restart axes stay live.</summary>
    public void ApplyDetachedUpdateOutcome(AppStatusModel staged)
    {
        // Both fields are copied and notified unconditionally; the stale flag goes through
        // SetStale, so it notifies only on a change.
        _updateState = staged._updateState;
        _hasSuccessfulUpdateCheck = staged._hasSuccessfulUpdateCheck;
        OnPropertyChanged(nameof(UpdateState));
        OnPropertyChanged(nameof(HasSuccessfulUpdateCheck));
        SetStale(staged._isUpdateVerdictStale);
        UpdatePresentedStatus();
    }

    private void SetStale(bool stale)
    {
        if (_isUpdateVerdictStale == stale)
        {
            return;
        }
        _isUpdateVerdictStale = stale;
        OnPropertyChanged(nameof(IsUpdateVerdictStale));
    }

    private void UpdatePresentedStatus()
    {
        // For example, a pending restart with Processing running shows RestartRequired; once the
        // restart clears, it shows Processing; once the operation is None, it shows the update
        // verdict.
        var status = _hasPendingRestart ? SWPackageStatus.RestartRequired
            : _operationState != AppOperationState.None ? ToStatus(_operationState)
            : ToStatus(_updateState);
        if (_presentedStatus == status)
        {
            return;
        }
        _presentedStatus = status;
        OnPropertyChanged(nameof(PresentedStatus));
    }

    /// <summary>
    /// Operation states not listed map to Error; None never arrives here, because the caller checks
    /// for it first.
    /// </summary>
    private static SWPackageStatus ToStatus(AppOperationState state) => state switch
    {
        AppOperationState.Queued => SWPackageStatus.Queued,
        AppOperationState.Preparing => SWPackageStatus.Preparing,
        AppOperationState.Processing => SWPackageStatus.Processing,
        AppOperationState.ProgressChanged => SWPackageStatus.ProgressChanged,
        AppOperationState.Completed => SWPackageStatus.Completed,
        AppOperationState.Cancelled => SWPackageStatus.Cancelled,
        AppOperationState.NotCompleted => SWPackageStatus.NotCompleted,
        AppOperationState.Warning => SWPackageStatus.Warning,
        _ => SWPackageStatus.Error,
    };

    /// <summary>
    /// Update states not listed, NotChecked among them, map to NotChecked.
    /// </summary>
    private static SWPackageStatus ToStatus(AppUpdateState state) => state switch
    {
        AppUpdateState.Checking => SWPackageStatus.CheckingForUpdate,
        AppUpdateState.UpToDate => SWPackageStatus.UpToDate,
        AppUpdateState.MajorUpdateAvailable => SWPackageStatus.MajorUpdateAvailable,
        AppUpdateState.MinorUpdateAvailable => SWPackageStatus.MinorUpdateAvailable,
        AppUpdateState.Ignored => SWPackageStatus.Ignored,
        AppUpdateState.NoDefinitionAvailable => SWPackageStatus.NoDefinitionAvailable,
        AppUpdateState.DefinitionError => SWPackageStatus.HasServerError,
        AppUpdateState.IsInstalled => SWPackageStatus.IsInstalled,
        AppUpdateState.Submitted => SWPackageStatus.Submitted,
        AppUpdateState.SubmittedByMe => SWPackageStatus.SubmittedByMe,
        _ => SWPackageStatus.NotChecked,
    };
}
