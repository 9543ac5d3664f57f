using System.Collections.Immutable;

using CommunityToolkit.Mvvm.ComponentModel;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Describes one batch review/edit session prepared from selected operation snapshots.
/// </summary>
/// <param name="Items">
/// Immutable selected item snapshots. The review session creates draft rows from a closed snapshot.
/// </param>
/// <param name="Title">
/// Heading shown above the batch grid and used as the modal window title.
/// </param>
/// <param name="OptionTitle">
/// Heading shown above the selectable batch options.
/// </param>
/// <param name="Options">
/// Selectable options such as form factors for Client Updates or sidecar stores for DynaMIX Assets.
/// </param>
/// <param name="InitialOptionId">
/// Option selected when the modal opens. When omitted, the first option is used.
/// </param>
/// <param name="SelectionSummaryFactory">
/// Creates the completion line that names the confirmed result.
/// </param>
/// <param name="PrimaryActionLabelFactory">
/// Creates the primary command label from the number of included items.
/// </param>
/// <param name="AvailabilityValidator">
/// Determines whether one selected item is currently editable. Unavailable rows remain visible
/// and cannot be included in the batch result.
/// </param>
public sealed record OperationBatchReviewRequest(
    IReadOnlyList<OperationBatchReviewItemSnapshot> Items,
    string Title,
    string OptionTitle,
    IReadOnlyList<OperationBatchReviewOption> Options,
    string? InitialOptionId,
    Func<int, int, string> SelectionSummaryFactory,
    Func<int, string> PrimaryActionLabelFactory,
    Func<OperationBatchReviewItemSnapshot, bool> AvailabilityValidator,
    Func<IReadOnlyList<OperationBatchReviewItemSnapshot>, string, string>? WarningFactory = null,
    bool ShowIcons = true,
    string UnavailableText = "Unavailable",
    IReadOnlyList<OperationBatchReviewAction>? AdditionalActions = null,
    string? UnavailableExplanation = null,
    string? AdditionalActionsTitle = null);

/// <summary>
/// Immutable result returned when the user confirms a batch review session.
/// </summary>
public sealed record OperationBatchReviewResult(
    bool IsConfirmed,
    ImmutableArray<OperationBatchReviewItemSnapshot> Items,
    string? OptionId)
{
    /// <summary>
    /// Identifier of the optional secondary action selected by the user.
    /// Remains null for the primary confirmation action.
    /// </summary>
    public string? SelectedActionId { get; init; }
}

/// <summary>
/// Mutable row state used by the multi-select grid. The immutable source snapshot remains unchanged;
/// effective field values are applied only in the returned operation copies.
/// </summary>
public sealed class OperationBatchReviewItemDraft : ObservableObject
{
    private OperationBatchReviewDropPosition _dropPosition;
    /// <summary>
    /// Rows start included and available; the review session can then mark rows unavailable, which
    /// also excludes them.
    /// </summary>
    private bool _isIncluded = true;
    private bool _isAvailable = true;

    internal OperationBatchReviewItemDraft(
        OperationBatchReviewItemSnapshot snapshot,
        bool showIcon,
        string unavailableText)
    {
        Snapshot = snapshot;
        // The icon is shown only when the request enables icons and this snapshot has one, so rows
        // without an icon never reserve an empty image slot.
        ShowIcon = showIcon && snapshot.Icon is not null;
        UnavailableText = unavailableText;
    }

    public OperationBatchReviewItemSnapshot Snapshot { get; }
    public string DisplayName => Snapshot.DisplayName;
    /// <summary>
    /// Missing version and platform become empty strings for binding; HasVersion and HasPlatform
    /// test the raw snapshot values instead, so whitespace-only text counts as absent.
    /// </summary>
    public string Version => Snapshot.Version ?? string.Empty;
    public string Platform => Snapshot.Platform ?? string.Empty;
    public System.Windows.Media.ImageSource? Icon => Snapshot.Icon;
    public bool ShowIcon { get; }
    public bool HasVersion => !string.IsNullOrWhiteSpace(Snapshot.Version);
    public bool HasPlatform => !string.IsNullOrWhiteSpace(Snapshot.Platform);
    public string UnavailableText { get; }

    public bool IsIncluded
    {
        get => _isIncluded;
        // Setting true on an unavailable row stores false, so an unavailable row can never be
        // included; the clamp reads IsAvailable at assignment time, so callers must set
        // availability first.
        set => SetProperty(ref _isIncluded, value && IsAvailable);
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        internal set
        {
            // SetProperty returns false when the value is unchanged, so re-applying the same
            // availability raises no notification and leaves inclusion untouched.
            if (!SetProperty(ref _isAvailable, value))
            {
                return;
            }

            // Losing availability also clears inclusion, keeping the rule that only available rows
            // are included. Regaining availability does not re-include the row; the user must tick
            // it again.
            if (!value)
            {
                IsIncluded = false;
            }
        }
    }

    /// <summary>
    /// Per-row drop indicator for drag and drop reordering; it has no effect on inclusion or
    /// availability.
    /// </summary>
    public OperationBatchReviewDropPosition DropPosition
    {
        get => _dropPosition;
        set => SetProperty(ref _dropPosition, value);
    }
}
