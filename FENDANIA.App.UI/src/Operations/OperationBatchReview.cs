/*
 * Runs a modal review of a batch of operations before they run, plus two failure reporters and a
 * check of whether the WPF main window can be seen. The review model wraps each request item in a
 * draft, tests its availability, and listens to its changes; each inclusion or availability change
 * recomputes the tri-state select-all value and re-raises the dependent properties. The review
 * ends when its TaskCompletionSource is resolved by Confirm, an additional action, Cancel or
 * Dispose, and only the first result counts. Reordering keeps the selection and the enabled state
 * of the move commands in step.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// View model of one modal operation-batch review. Completion resolves once
/// the user confirms, picks an additional action or cancels.
/// </summary>
public sealed class OperationBatchReviewModel : ObservableObject, IDisposable
{
    private readonly OperationBatchReviewRequest _request;
    private OperationBatchReviewItemDraft? _selectedItem;
    /// <summary>
    /// Tri-state summary over available items only: true when all are included, false when none
    /// are, null when some are.
    /// </summary>
    private bool? _selectAllState;
    /// <summary>
    /// Set while RefreshState writes the backing field, so a value pushed back into the
    /// SelectAllState setter during that notification is ignored and not reapplied to the items.
    /// </summary>
    private bool _updatingSelectAll;
    private string _selectedOptionId;
    private bool _additionalActionsExpanded;
    /// <summary>
    /// Continuations of Completion run asynchronously, so code awaiting the result does not run
    /// inline inside Confirm, Cancel or an action handler.
    /// </summary>
    private readonly TaskCompletionSource<OperationBatchReviewResult> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public OperationBatchReviewModel(OperationBatchReviewRequest request)
    {
        _request = request ?? throw new ArgumentNullException(nameof(request));
        // Items[0] is read unguarded by SelectedItem, the single-item path and
        // UnavailableExplanation, so an empty batch is rejected here.
        if (request.Items.Count == 0)
        {
            throw new ArgumentException("An operation-batch review requires at least one item.", nameof(request));
        }

        // SelectedOption uses Single, so the starting id must match an option before any binding
        // reads it.
        if (request.Options.Count == 0 || request.Options.All(option => option.Id != request.InitialOptionId))
        {
            throw new ArgumentException("The initial operation option must exist in the option list.", nameof(request));
        }

        _selectedOptionId = request.InitialOptionId;
        Items = new ObservableCollection<OperationBatchReviewItemDraft>(
            request.Items.Select(item => new OperationBatchReviewItemDraft(item, request.ShowIcons, request.UnavailableText)));
        foreach (var item in Items)
        {
            // Availability is set before subscribing, so these initial values trigger no
            // RefreshState; Confirm tests availability again later.
            item.IsAvailable = request.AvailabilityValidator(item.Snapshot);
            item.PropertyChanged += OnItemPropertyChanged;
        }

        // The commands do not exist yet; NotifyMovementChanged and RefreshState use
        // null-conditional calls for this reason.
        SelectedItem = Items[0];
        MoveUpCommand = new RelayCommand(MoveSelectedUp, CanMoveSelectedUp);
        MoveDownCommand = new RelayCommand(MoveSelectedDown, CanMoveSelectedDown);
        ConfirmCommand = new RelayCommand(Confirm, () => CanConfirm);
        CancelCommand = new RelayCommand(Cancel);
        AdditionalActionCommand = new RelayCommand<OperationBatchReviewAction>(SelectAdditionalAction);
        // Derives the initial select-all state and counts from the items' starting inclusion.
        RefreshState();
    }

    public string Title => _request.Title;

    public string OptionTitle => _request.OptionTitle;

    public IReadOnlyList<OperationBatchReviewOption> Options => _request.Options;

    public ObservableCollection<OperationBatchReviewItemDraft> Items { get; }

    public bool IsSingleItem => Items.Count == 1;

    public bool ShowBatchAffordances => !IsSingleItem;

    public Task<OperationBatchReviewResult> Completion => _completion.Task;

    /// <summary>
    /// Additional actions are offered only when exactly one item is reviewed.
    /// </summary>
    public IReadOnlyList<OperationBatchReviewAction> AdditionalActions =>
        IsSingleItem
            ? _request.AdditionalActions ?? Array.Empty<OperationBatchReviewAction>()
            : Array.Empty<OperationBatchReviewAction>();

    public bool HasAdditionalActions => AdditionalActions.Count > 0;

    public string AdditionalActionsTitle => _request.AdditionalActionsTitle ?? string.Empty;

    /// <summary>
    /// Non-empty only for a single-item review whose item is unavailable; batches always get an
    /// empty string.
    /// </summary>
    public string UnavailableExplanation =>
        !IsSingleItem || Items[0].IsAvailable
            ? string.Empty
            : _request.UnavailableExplanation ?? string.Empty;

    public bool AdditionalActionsExpanded
    {
        get => _additionalActionsExpanded;
        set
        {
            // Availability of the actions is refreshed only when the section changes from
            // collapsed to expanded.
            if (SetProperty(ref _additionalActionsExpanded, value) && value)
            {
                foreach (var action in AdditionalActions)
                {
                    action.RefreshAvailability();
                }
            }
        }
    }

    public RelayCommand<OperationBatchReviewAction> AdditionalActionCommand { get; }

    private void SelectAdditionalAction(OperationBatchReviewAction? action)
    {
        // The action must be one of the current AdditionalActions, so batches of several items
        // never complete here; an already finished review is left alone.
        if (action is null || !action.CanRun || !AdditionalActions.Contains(action) || _completion.Task.IsCompleted)
        {
            return;
        }

        // The result carries the single item's snapshot whether or not it is included, with the
        // current option id and the action id.
        _completion.TrySetResult(
            new OperationBatchReviewResult(true, ImmutableArray.Create(Items[0].Snapshot), SelectedOptionId)
            {
                SelectedActionId = action.Id
            });
    }

    /// <summary>
    /// Builds a new array on each read, in the current display order.
    /// </summary>
    public IReadOnlyList<OperationBatchReviewItemDraft> IncludedItems =>
        Items.Where(item => item.IsIncluded).ToArray();

    public OperationBatchReviewItemDraft? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                NotifyMovementChanged();
            }
        }
    }

    public bool? SelectAllState
    {
        get => _selectAllState;
        set
        {
            // Null is ignored because the mixed state is only ever produced by RefreshState. True
            // or false applies to available items only; for example, with 3 available items of
            // which 1 is included, setting true includes all 3 and the state becomes true.
            if (_updatingSelectAll || !value.HasValue)
            {
                return;
            }

            foreach (var item in Items.Where(item => item.IsAvailable))
            {
                item.IsIncluded = value.Value;
            }

            RefreshState();
        }
    }

    public string SelectedOptionId
    {
        get => _selectedOptionId;
        set
        {
            // An id not found among the options is dropped and the previous choice stays;
            // dependents are re-raised only on a real change.
            if (_request.Options.All(option => option.Id != value) || !SetProperty(ref _selectedOptionId, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedOption));
            OnPropertyChanged(nameof(OptionExplanation));
            OnPropertyChanged(nameof(WarningText));
        }
    }

    /// <summary>
    /// Single throws if no option or more than one option has this id.
    /// </summary>
    public OperationBatchReviewOption SelectedOption =>
        _request.Options.Single(option => option.Id == SelectedOptionId);

    public string OptionExplanation => SelectedOption.Explanation;

    /// <summary>
    /// Counts every included item, available or not, while the select-all state considers only
    /// available items.
    /// </summary>
    public int SelectedCount => Items.Count(item => item.IsIncluded);

    public string SelectionSummary => _request.SelectionSummaryFactory(SelectedCount, Items.Count);

    public string PrimaryActionLabel => _request.PrimaryActionLabelFactory(SelectedCount);

    public bool CanConfirm => SelectedCount > 0;

    /// <summary>
    /// The optional factory receives the included snapshots in display order and the option id;
    /// without it the text is empty.
    /// </summary>
    public string WarningText =>
        _request.WarningFactory?.Invoke(IncludedItems.Select(item => item.Snapshot).ToArray(), SelectedOptionId)
        ?? string.Empty;

    public RelayCommand MoveUpCommand { get; }

    public RelayCommand MoveDownCommand { get; }

    public RelayCommand ConfirmCommand { get; }

    public RelayCommand CancelCommand { get; }

    public void MoveSelectedUp()
    {
        if (SelectedItem is null)
        {
            return;
        }

        // At the top the target is -1, which MoveItem clamps to 0, so the call only reselects the
        // item.
        MoveItem(SelectedItem, Items.IndexOf(SelectedItem) - 1);
    }

    public void MoveSelectedDown()
    {
        if (SelectedItem is null)
        {
            return;
        }

        MoveItem(SelectedItem, Items.IndexOf(SelectedItem) + 1);
    }

    public void MoveItem(OperationBatchReviewItemDraft item, int targetIndex)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A single-item review never reorders.
        if (IsSingleItem)
        {
            return;
        }

        var currentIndex = Items.IndexOf(item);
        if (currentIndex < 0)
        {
            throw new ArgumentException("The item is not part of this operation-batch draft.", nameof(item));
        }

        // Out-of-range targets are pinned to the ends; with 4 items, a target of 5 becomes 3.
        targetIndex = Math.Clamp(targetIndex, 0, Items.Count - 1);
        if (currentIndex != targetIndex)
        {
            Items.Move(currentIndex, targetIndex);
        }

        SelectedItem = item;
        // Raised even when SelectedItem did not change, because the item's position, and so the
        // move commands' enabled state, may have changed.
        NotifyMovementChanged();
    }

    public OperationBatchReviewDropPosition GetDropPosition(
        OperationBatchReviewItemDraft item,
        OperationBatchReviewItemDraft target)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(target);
        var itemIndex = Items.IndexOf(item);
        var targetIndex = Items.IndexOf(target);
        if (itemIndex < 0)
        {
            throw new ArgumentException("The item is not part of this operation-batch draft.", nameof(item));
        }

        if (targetIndex < 0)
        {
            throw new ArgumentException("The target is not part of this operation-batch draft.", nameof(target));
        }

        if (ReferenceEquals(item, target))
        {
            return OperationBatchReviewDropPosition.None;
        }

        // Dragging downward gives After and upward gives Before. Item at 1 and target at 3 gives
        // After; moving to index 3 shifts the target to 2, so the item ends up just after it.
        return itemIndex < targetIndex
            ? OperationBatchReviewDropPosition.After
            : OperationBatchReviewDropPosition.Before;
    }

    public void MoveItemToTarget(OperationBatchReviewItemDraft item, OperationBatchReviewItemDraft target)
    {
        var position = GetDropPosition(item, target);
        if (position == OperationBatchReviewDropPosition.None)
        {
            SelectedItem = item;
            return;
        }

        // Moving to the target's current index gives the result GetDropPosition describes.
        MoveItem(item, Items.IndexOf(target));
    }

    public void Confirm()
    {
        if (_completion.Task.IsCompleted || !CanConfirm)
        {
            return;
        }

        // Included items are checked again just before completion. Any that now fail the validator
        // are marked unavailable, and Confirm returns without a result so the change shows; it
        // completes only when every included item passes.
        var becameUnavailable = false;
        // ToArray takes a copy, so availability changes raised during the loop cannot disturb the
        // enumeration.
        foreach (var item in Items.Where(item => item.IsIncluded).ToArray())
        {
            if (_request.AvailabilityValidator(item.Snapshot))
            {
                continue;
            }

            item.IsAvailable = false;
            becameUnavailable = true;
        }

        if (becameUnavailable)
        {
            RefreshState();
            return;
        }

        // The snapshots keep the display order, so the user's reordering becomes the order of the
        // result.
        var includedItems = Items
            .Where(item => item.IsIncluded)
            .Select(item => item.Snapshot)
            .ToImmutableArray();
        _completion.TrySetResult(new OperationBatchReviewResult(true, includedItems, SelectedOptionId));
    }

    public void Cancel()
    {
        // A cancel result reports no items and the initial option, not the current one.
        // TrySetResult leaves an earlier result unchanged.
        _completion.TrySetResult(
            new OperationBatchReviewResult(false, ImmutableArray<OperationBatchReviewItemSnapshot>.Empty, _request.InitialOptionId));
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties feed the counts, select-all state and warning.
        if (e.PropertyName is nameof(OperationBatchReviewItemDraft.IsIncluded) or nameof(OperationBatchReviewItemDraft.IsAvailable))
        {
            RefreshState();
        }
    }

    /// <summary>
    /// Disabled for single-item reviews and when the selection is already first or last.
    /// </summary>
    private bool CanMoveSelectedUp() =>
        ShowBatchAffordances && SelectedItem is not null && Items.IndexOf(SelectedItem) > 0;

    private bool CanMoveSelectedDown() =>
        ShowBatchAffordances && SelectedItem is not null && Items.IndexOf(SelectedItem) < Items.Count - 1;

    private void RefreshState()
    {
        var availableItems = Items.Where(item => item.IsAvailable).ToArray();
        var includedCount = availableItems.Count(item => item.IsIncluded);
        // For example, 4 available with 2 included gives null, 0 gives false and 4 gives true;
        // with no available items the count is 0, so the state is false.
        bool? selectAllState = includedCount == 0
            ? false
            : includedCount == availableItems.Length ? true : (bool?)null;

        _updatingSelectAll = true;
        SetProperty(ref _selectAllState, selectAllState, nameof(SelectAllState));
        _updatingSelectAll = false;

        OnPropertyChanged(nameof(IncludedItems));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(UnavailableExplanation));
        OnPropertyChanged(nameof(WarningText));
        ConfirmCommand?.NotifyCanExecuteChanged();
    }

    private void NotifyMovementChanged()
    {
        MoveUpCommand?.NotifyCanExecuteChanged();
        MoveDownCommand?.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        // Unsubscribing stops item changes from reaching this model. Cancel then resolves a
        // pending review as cancelled; an existing result stays.
        foreach (var item in Items)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }

        Cancel();
    }
}

/// <summary>
/// Reporter for isolated view-model unit tests.
/// </summary>
public sealed class NullForegroundFailureReporter : IForegroundFailureReporter
{
    /// <summary>
    /// A single shared instance; the private constructor blocks any other instance.
    /// </summary>
    public static NullForegroundFailureReporter Instance { get; } = new();

    private NullForegroundFailureReporter()
    {
    }

    /// <summary>
    /// Discards the failure and completes synchronously.
    /// </summary>
    public ValueTask ReportAsync(FENDANIA.App.UI.Diagnostics.FailureContext failure) => ValueTask.CompletedTask;
}

/// <summary>
/// Adapts the synchronous presentation-layer reporter to the durable queue.
/// </summary>
public sealed class DiagnosticForegroundFailureReporter : IForegroundFailureReporter
{
    private readonly FENDANIA.App.UI.Diagnostics.IFailureReporter _failureReporter;

    public DiagnosticForegroundFailureReporter(FENDANIA.App.UI.Diagnostics.IFailureReporter failureReporter)
    {
        _failureReporter = failureReporter ?? throw new ArgumentNullException(nameof(failureReporter));
    }

    public ValueTask ReportAsync(FENDANIA.App.UI.Diagnostics.FailureContext failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // The queue result is not checked; the returned task is already complete.
        _failureReporter.TryQueue(failure);
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Presentation-layer visibility source owned by the WPF shell.
/// </summary>
public sealed class WpfMainWindowPresentationState : IMainWindowPresentationState
{
    private readonly Func<bool> _isVisibleAccessor;

    public WpfMainWindowPresentationState()
        : this(GetIsVisibleToUser)
    {
    }

    /// <summary>
    /// Lets code in the same assembly supply the visibility check in place of the WPF lookup.
    /// </summary>
    internal WpfMainWindowPresentationState(Func<bool> isVisibleAccessor)
    {
        _isVisibleAccessor = isVisibleAccessor ?? throw new ArgumentNullException(nameof(isVisibleAccessor));
    }

    /// <summary>
    /// The accessor is called on every read, so the value is never cached.
    /// </summary>
    public bool IsVisibleToUser => _isVisibleAccessor();

    private static bool GetIsVisibleToUser()
    {
        var application = System.Windows.Application.Current;
        if (application is null)
        {
            return false;
        }

        // WPF window state must be read on the dispatcher thread. Other threads block in Invoke,
        // which reads Application.Current again because it may have changed meanwhile.
        return application.Dispatcher.CheckAccess()
            ? IsWindowVisibleToUser(application.MainWindow)
            : application.Dispatcher.Invoke(() => IsWindowVisibleToUser(System.Windows.Application.Current?.MainWindow));
    }

    /// <summary>
    /// A missing, hidden or minimized main window counts as not visible.
    /// </summary>
    private static bool IsWindowVisibleToUser(System.Windows.Window? mainWindow) =>
        mainWindow is not null &&
        mainWindow.IsVisible &&
        mainWindow.WindowState != System.Windows.WindowState.Minimized;
}
