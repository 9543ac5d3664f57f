/*
 * Keeps a sliding window of at most five consecutive pages of browse results. It also keeps a
 * separate list of retained entries, so rows that are checked or part of an operation stay listed
 * after their page leaves the window. ReplaceWindow, AppendNext, PrependEarlier and ClearWindow
 * first reconcile retained entries, then admit the new batch with duplicate keys dropped and evict
 * pages past the limit; each returns the rows it let go so the caller can handle them.
 * BeginOperation and EndOperation pin rows while an operation runs. Compose builds the display
 * list from retained rows, the earlier-results marker and the window.
 */
using System.Runtime.CompilerServices;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.UI.ViewModels;

public sealed class BrowseResultSession
{
    public const int MaxLoadedBatches = 5;
    /// <summary>
    /// Set by BeginOperation and cleared by EndOperation; while true, window changes skip
    /// reconciling so operation rows and unchecked retained entries are not dropped mid-operation.
    /// </summary>
    private bool _operationActive;

    /// <summary>
    /// Batches in ascending, gap-free PageIndex order, which AppendNext and PrependEarlier enforce.
    /// </summary>
    private readonly List<BrowseResultBatch> _window = new();
    private readonly List<BrowseResultEntry> _retained = new();
    /// <summary>
    /// Reference equality so distinct row objects with equal values are tracked separately.
    /// </summary>
    private readonly HashSet<SWPackageViewModel> _operationRows = new(ReferenceEqualityComparer.Instance);

    public BrowseResultSession(SWPackageViewModel earlierResultsMarker)
    {
        EarlierResultsMarker = earlierResultsMarker ?? throw new ArgumentNullException(nameof(earlierResultsMarker));
    }

    public SWPackageViewModel EarlierResultsMarker { get; }
    public bool HasWindow => _window.Count > 0;
    public int FirstPageIndex => _window.Count == 0 ? 0 : _window[0].PageIndex;
    public int LastPageIndex => _window.Count == 0 ? -1 : _window[^1].PageIndex;
    public bool HasEarlierResults => FirstPageIndex > 0;
    public bool HasNextPage => _window.Count > 0 && _window[^1].HasNextPage;
    public int LoadedBatchCount => _window.Count;
    /// <summary>
    /// True only for a single loaded page 0 with no entries, so an evicted or partial window never
    /// counts as empty.
    /// </summary>
    public bool IsEmptyResult => _window.Count == 1 && _window[0].PageIndex == 0 && _window[0].Entries.Count == 0;
    public IReadOnlyList<BrowseResultEntry> RetainedEntries => _retained;
    public bool IsRetained(SWPackageViewModel row) => _retained.Any(entry => ReferenceEquals(entry.Row, row));
    public bool IsOperationRow(SWPackageViewModel row) => _operationRows.Contains(row);
    public List<SWPackageViewModel> SelectedRows => Compose(false)
        .Where(row => !ReferenceEquals(row, EarlierResultsMarker) && row.IsChecked).ToList();
    /// <summary>
    /// Hides window entries whose key is retained, and because the set grows as it goes, also any
    /// later window entry repeating a key already shown.
    /// </summary>
    public List<SWPackageViewModel> VisibleResultRows
    {
        get
        {
            var retainedKeys = RetainedKeys();
            var rows = new List<SWPackageViewModel>();
            foreach (var entry in _window.SelectMany(batch => batch.Entries))
            {
                if (retainedKeys.Add(entry.Key))
                {
                    rows.Add(entry.Row);
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// Admit runs after every old batch is evicted, so it only removes duplicate keys inside the
    /// new batch itself.
    /// </summary>
    public List<SWPackageViewModel> ReplaceWindow(BrowseResultBatch firstBatch)
    {
        ArgumentNullException.ThrowIfNull(firstBatch);
        var demoted = DismissRecentOperationRows();
        foreach (var loaded in _window.ToList()) demoted.AddRange(Evict(loaded));
        demoted.AddRange(Admit(firstBatch));
        _window.Add(firstBatch);
        return demoted;
    }

    public List<SWPackageViewModel> ClearWindow()
    {
        var demoted = DismissRecentOperationRows();
        foreach (var loaded in _window.ToList()) demoted.AddRange(Evict(loaded));
        return demoted;
    }

    public List<SWPackageViewModel> AppendNext(BrowseResultBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // With an empty window LastPageIndex is -1, so the first appended batch must be page 0.
        if (batch.PageIndex != LastPageIndex + 1)
        {
            throw new InvalidOperationException($"Browse batch {batch.PageIndex} does not follow loaded batch {LastPageIndex}.");
        }

        var demoted = DismissRecentOperationRows();
        demoted.AddRange(Admit(batch));
        _window.Add(batch);
        // Appending page 5 onto pages 0..4 evicts page 0; FirstPageIndex becomes 1, so the
        // earlier-results marker appears.
        if (_window.Count > MaxLoadedBatches)
        {
            demoted.AddRange(Evict(_window[0]));
        }
        return demoted;
    }

    public List<SWPackageViewModel> PrependEarlier(BrowseResultBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (batch.PageIndex != FirstPageIndex - 1)
        {
            throw new InvalidOperationException($"Browse batch {batch.PageIndex} does not precede loaded batch {FirstPageIndex}.");
        }

        var demoted = DismissRecentOperationRows();
        demoted.AddRange(Admit(batch));
        _window.Insert(0, batch);
        if (_window.Count > MaxLoadedBatches)
        {
            // Example: pages 3..7 plus prepended page 2 gives six batches; page 7 is evicted and
            // page 6 becomes last.
            var evicted = _window[^1];
            demoted.AddRange(Evict(evicted));
            // The new last page now has a following page outside the window, so HasNextPage is
            // forced true to let AppendNext reload it; the record is replaced through a copy.
            _window[^1] = _window[^1] with { HasNextPage = true };
        }
        return demoted;
    }

    public List<SWPackageViewModel> AddRetained(IEnumerable<BrowseResultEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var removed = new List<SWPackageViewModel>();
        foreach (var entry in entries)
        {
            // An entry is refused unless it is checked, not already retained under the same row or
            // key and choice, and not duplicated by a checked window entry; refused rows are
            // returned.
            var rejected = !(entry.Row.IsChecked && !ContainsChoice(entry)) || CheckedWindowEntries()
                .Any(loaded => ReferenceEquals(loaded.Row, entry.Row)
                    || (loaded.Key == entry.Key
                        && loaded.ChoiceIdentity == entry.ChoiceIdentity));
            if (rejected)
            {
                removed.Add(entry.Row);
                continue;
            }

            // Retaining a key hides every window entry with that key in VisibleResultRows, so
            // checked window entries sharing it are moved into retained to stay visible. ToList is
            // needed because the filter reads _retained while AddRange writes to it.
            _retained.AddRange(CheckedWindowEntries()
                .Where(loaded => loaded.Key == entry.Key).ToList());
            _retained.Add(entry);
        }
        return removed;
    }

    private IEnumerable<BrowseResultEntry> CheckedWindowEntries() => _window
        .SelectMany(batch => batch.Entries)
        .Where(entry => entry.Row.IsChecked && !IsRetained(entry.Row));

    public List<SWPackageViewModel> Reconcile()
    {
        var removed = new List<SWPackageViewModel>();
        foreach (var entry in _retained.ToList())
        {
            // Unchecked entries stay retained while they belong to the current operation rows.
            if (entry.Row.IsChecked || _operationRows.Contains(entry.Row))
            {
                continue;
            }

            _retained.Remove(entry);
            // A dropped entry whose row is still in the window remains displayed there, so only
            // rows outside the window are reported as removed.
            if (!IsInWindow(entry.Row))
            {
                removed.Add(entry.Row);
            }
        }
        return removed;
    }

    public void BeginOperation(IEnumerable<SWPackageViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Replaces rather than adds to the previous operation's rows.
        _operationRows.Clear();
        _operationRows.UnionWith(rows);
        _operationActive = true;
    }

    /// <summary>
    /// Operation rows are kept after this; they are cleared at the next window change through
    /// DismissRecentOperationRows.
    /// </summary>
    public void EndOperation() => _operationActive = false;

    public List<SWPackageViewModel> Compose(bool byStatus = false)
    {
        var rows = new List<SWPackageViewModel>();
        rows.AddRange(OrderRetained(byStatus));
        if (HasEarlierResults)
        {
            rows.Add(EarlierResultsMarker);
        }
        rows.AddRange(VisibleResultRows);
        return rows;
    }

    /// <summary>
    /// Returns each retained or window row once, by reference, and resets all state including the
    /// operation flag.
    /// </summary>
    public List<SWPackageViewModel> ReleaseAll()
    {
        var rows = _retained
            .Select(entry => entry.Row)
            .Concat(_window.SelectMany(batch => batch.Entries).Select(entry => entry.Row))
            .Distinct(ReferenceEqualityComparer.Instance)
            .Cast<SWPackageViewModel>()
            .ToList();
        _retained.Clear();
        _window.Clear();
        _operationRows.Clear();
        _operationActive = false;
        return rows;
    }

    private List<SWPackageViewModel> DismissRecentOperationRows()
    {
        var removed = new List<SWPackageViewModel>();
        if (_operationActive)
        {
            return removed;
        }

        // Runs only when no operation is active, releasing the finished operation's rows before
        // Reconcile so they no longer protect retained entries.
        _operationRows.Clear();
        removed.AddRange(Reconcile());
        return removed;
    }

    private List<SWPackageViewModel> Admit(BrowseResultBatch batch)
    {
        // Keys already in the window; HashSet.Add also catches duplicates within the incoming
        // batch.
        var keys = _window.SelectMany(loaded => loaded.Entries).Select(entry => entry.Key).ToHashSet();
        var removed = new List<SWPackageViewModel>();
        foreach (var entry in batch.Entries.ToList())
        {
            if (!keys.Add(entry.Key))
            {
                // Mutates the caller's batch list, so the stored batch holds only admitted
                // entries; iteration uses a copy for this reason.
                batch.Entries.Remove(entry);
                removed.Add(entry.Row);
            }
        }
        return removed;
    }

    private List<SWPackageViewModel> Evict(BrowseResultBatch batch)
    {
        _window.Remove(batch);
        var demoted = new List<SWPackageViewModel>();
        foreach (var entry in batch.Entries)
        {
            if (IsRetained(entry.Row))
            {
                continue;
            }
            // A checked or operation row is retained unless an equal choice is already retained;
            // during an active operation its own rows are retained even then.
            if ((entry.Row.IsChecked || _operationRows.Contains(entry.Row))
                && (!ContainsChoice(entry) || (_operationActive && _operationRows.Contains(entry.Row))))
            {
                // Checked rows keep their result context.
                _retained.Add(entry);
            }
            else
            {
                demoted.Add(entry.Row);
            }
        }
        return demoted;
    }

    private bool IsInWindow(SWPackageViewModel row)
        => _window.Any(batch => batch.Entries.Any(entry => ReferenceEquals(entry.Row, row)));

    private bool ContainsChoice(BrowseResultEntry candidate)
        => _retained.Any(entry => ReferenceEquals(entry.Row, candidate.Row)
            || (entry.Key == candidate.Key
                && entry.ChoiceIdentity == candidate.ChoiceIdentity));

    private HashSet<BrowseAppKeyDto> RetainedKeys() => _retained.Select(entry => entry.Key).ToHashSet();

    private List<SWPackageViewModel> OrderRetained(bool byStatus)
    {
        // Entries with a source are sorted by source and choice position; entries without one
        // follow, ordered by BrowseAppsOrdering.Order.
        var indexed = _retained.Where(entry => entry.Source is not null)
            .OrderBy(entry => entry, RetainedOrderComparer.Instance).Select(entry => entry.Row);
        var missing = BrowseAppsOrdering.Order(
            _retained.Where(entry => entry.Source is null).Select(entry => entry.Row), false);
        IEnumerable<SWPackageViewModel> rows = indexed.Concat(missing);
        if (byStatus)
        {
            // OrderByDescending is stable, so installed rows move first while each group keeps its
            // earlier order.
            rows = rows.OrderByDescending(row => row.SWStatus.Status == SWPackageStatus.IsInstalled);
        }
        return rows.ToList();
    }

    private sealed class RetainedOrderComparer : IComparer<BrowseResultEntry>
    {
        public static RetainedOrderComparer Instance { get; } = new();
        /// <summary>
        /// Assumes both entries are non-null.
        /// </summary>
        public int Compare(BrowseResultEntry? left, BrowseResultEntry? right) => BrowseAppsOrdering.Compare(
            left!.Source, left.ChoiceIndex, right!.Source, right.ChoiceIndex);
    }
}

public sealed record BrowseResultBatch(
    int PageIndex,
    List<BrowseResultEntry> Entries,
    bool HasNextPage);

public sealed class BrowseResultEntry
{
    public BrowseResultEntry(SWPackageViewModel row, BrowseAppDto? source)
    {
        Row = row ?? throw new ArgumentNullException(nameof(row));
        Source = source;
        // Throws when the row has no install or its first install has no installer; that installer
        // supplies the key when there is no source.
        var first = row.PackageInstalls.FirstOrDefault()?.SoftwareInstaller
            ?? throw new ArgumentException("A Browse row requires at least one installer choice.", nameof(row));
        Key = source?.Key ?? new BrowseAppKeyDto(first.AppDisplayName, first.AppDisplayVersion,
            first.DisplayPackageType, first.IsBeta, first.InstallScope);
    }

    public SWPackageViewModel Row { get; }
    public BrowseAppDto? Source { get; }
    public BrowseAppKeyDto Key { get; }
    /// <summary>
    /// Returns the default tuple when the row has no selected install.
    /// </summary>
    public (Guid PackageUid, InstallPlatformType Platforms, int LCID, InstallScopeType InstallScope) ChoiceIdentity
    {
        get
        {
            var selected = Row.SelectedInstall;
            return selected is null ? default : (selected.PackageUid, selected.Platforms, selected.LCID, selected.InstallScope);
        }
    }

    /// <summary>
    /// Example: choices [A, B, C] with the selection matching B gives 1. The match ignores
    /// InstallScope, and PreferredChoiceIndex is used when nothing matches or nothing is selected.
    /// </summary>
    public int ChoiceIndex
    {
        get
        {
            if (Source is null) return 0;
            var selected = Row.SelectedInstall;
            if (selected is not null)
            {
                for (var index = 0; index < Source.Choices.Count; index++)
                {
                    var choice = Source.Choices[index];
                    if (choice.PackageUid == selected.PackageUid && choice.Platforms == selected.Platforms
                        && choice.LCID == selected.LCID)
                    {
                        return index;
                    }
                }
            }
            return Source.PreferredChoiceIndex;
        }
    }
}
