/*
 * Holds the read-only data a batch review screen shows: one item snapshot per entry, selectable
 * options as records, and actions whose runnability is checked again on demand. Snapshots and
 * options are fixed once built. Only an action's CanRun changes, and only when RefreshAvailability
 * is called.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FENDANIA.App.UI.Operations;

public sealed class OperationBatchReviewItemSnapshot
{
    public OperationBatchReviewItemSnapshot(
        Guid identity,
        object source,
        string displayName,
        string? version,
        string platform,
        System.Windows.Media.ImageSource? icon,
        bool supportsAutomatic)
    {
        Identity = identity;
        Source = source ?? throw new ArgumentNullException(nameof(source));
        // A blank or whitespace name falls back to the Guid text, so DisplayName is never empty.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? identity.ToString() : displayName;
        Version = version;
        Platform = platform;
        Icon = icon;
        SupportsAutomatic = supportsAutomatic;
    }

    public Guid Identity { get; }

    public object Source { get; }

    public string DisplayName { get; }

    public string? Version { get; }

    public string Platform { get; }

    public System.Windows.Media.ImageSource? Icon { get; }

    public bool SupportsAutomatic { get; }
}

public sealed record OperationBatchReviewOption(
    string Id,
    string Label,
    string Explanation,
    string AutomationId);

public sealed class OperationBatchReviewAction : ObservableObject
{
    private readonly string id;
    private readonly string heading;
    private readonly string description;
    private readonly Func<bool>? availability;
    private bool _canRun;

    public OperationBatchReviewAction(
        string id,
        string heading,
        string description,
        Func<bool>? availability = null)
    {
        this.id = id;
        this.heading = heading;
        this.description = description;
        this.availability = availability;
        // Stays runnable until the first RefreshAvailability call.
        _canRun = true;
    }

    public string Id => id;

    public string Heading => heading;

    public string Description => description;

    /// <summary>
    /// Derived from Id; for example, id "retry" gives operation-batch.action.retry.
    /// </summary>
    public string AutomationId => "operation-batch.action." + id;

    public bool CanRun
    {
        get => _canRun;
        private set => SetProperty(ref _canRun, value);
    }

    public void RefreshAvailability()
    {
        // A null delegate means the action can always run. SetProperty raises PropertyChanged only
        // when the value actually changes.
        CanRun = availability?.Invoke() ?? true;
    }
}
