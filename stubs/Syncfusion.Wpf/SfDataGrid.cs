// Stand-in for the Syncfusion WPF grid, which is not served: only the members the project calls.
// SfDataGrid is WPF's DataGrid, so XAML fills DataGrid.Columns as on any DataGrid. Mapped plainly: a GridColumn is
// a DataGridColumn (MappingName = SortMemberPath, HeaderText = Header), the records are the grid's Items in display
// order, a record's details view is its row's details, and SortColumnDescriptions sort the items view (through its
// SortDescriptions, or through CustomSort when a SortComparer serves one of the sorted columns).
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Syncfusion.UI.Xaml.Grid
{
    public class SfDataGrid : DataGrid
    {
        /// <summary>One record per item, by reference, so a row keeps its expanded state while it stays in the list.</summary>
        private readonly Dictionary<object, RecordEntry> _records = new(ReferenceEqualityComparer.Instance);
        private VisualContainer? _visualContainer;
        private bool _sortDeferred;

        public SfDataGrid()
        {
            // Details show only for rows expanded through ExpandDetailsViewAt, not for the selected row.
            RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
            SortColumnDescriptions.CollectionChanged += (_, _) => ApplySort();
            SortComparers.CollectionChanged += (_, _) => ApplySort();
        }

        public event EventHandler<GridSortColumnsChangingEventArgs>? SortColumnsChanging;

        public event EventHandler<GridSortColumnsChangedEventArgs>? SortColumnsChanged;

        public event EventHandler<GridContextMenuEventArgs>? GridContextMenuOpening;

        /// <summary>The grid's columns in the order they were added.</summary>
        public new IReadOnlyList<GridColumn> Columns => base.Columns.Select(column => new GridColumn(column)).ToList();

        /// <summary>The records in display order; null while the grid has no items source.</summary>
        public CollectionViewAdv? View => ItemsSource is null ? null : new CollectionViewAdv(GetRecords);

        /// <summary>Keeps the rows in view in place when items are added or removed above them.</summary>
        public bool CanMaintainScrollPosition { get; set; }

        public ObservableCollection<SortComparer> SortComparers { get; } = new();

        public ObservableCollection<SortColumnDescription> SortColumnDescriptions { get; } = new();

        /// <summary>The column header line counts as the first row line when it is shown.</summary>
        internal int HeaderLineCount => HeadersVisibility.HasFlag(DataGridHeadersVisibility.Column) ? 1 : 0;

        internal VisualContainer VisualContainer => _visualContainer ??= new VisualContainer(this);

        /// <summary>The grid's own scroll viewer, from its template; null before the template is applied.</summary>
        internal ScrollViewer? ScrollViewer
        {
            get
            {
                var pending = new Queue<DependencyObject>([this]);
                while (pending.TryDequeue(out var element))
                {
                    if (element is ScrollViewer viewer)
                        return viewer;
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                        pending.Enqueue(VisualTreeHelper.GetChild(element, i));
                }
                return null;
            }
        }

        public void ExpandDetailsViewAt(int recordIndex) => SetDetailsExpanded(recordIndex, true);

        public void CollapseDetailsViewAt(int recordIndex) => SetDetailsExpanded(recordIndex, false);

        /// <summary>The realized rows, in item order.</summary>
        internal IEnumerable<DataGridRow> RealizedRows()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow row)
                    yield return row;
            }
        }

        private IList<RecordEntry> GetRecords()
            => Items.Cast<object?>().Where(item => item != CollectionView.NewItemPlaceholder).Select(GetRecord).ToList();

        private RecordEntry GetRecord(object? item)
        {
            if (item is null)
                return new RecordEntry(null);
            if (!_records.TryGetValue(item, out var record))
                _records[item] = record = new RecordEntry(item);
            return record;
        }

        private void SetDetailsExpanded(int recordIndex, bool expanded)
        {
            var records = GetRecords();
            if (recordIndex < 0 || recordIndex >= records.Count)
                return;
            var record = records[recordIndex];
            record.IsExpanded = expanded;
            if (record.Data is not null && ItemContainerGenerator.ContainerFromItem(record.Data) is DataGridRow row)
                row.DetailsVisibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            base.OnLoadingRow(e);
            // Rows are reused for other items while the grid scrolls, so a row takes its item's state when it loads.
            e.Row.DetailsVisibility = e.Row.Item is { } item && _records.TryGetValue(item, out var record) && record.IsExpanded
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CanMaintainScrollPosition && e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Remove)
            {
                // Read before the panel lays out the change, so this is still the old top line.
                var rows = VisualContainer.ScrollRows;
                rows.GetScrollLineIndex(out int lineIndex, out double delta);
                bool added = e.Action == NotifyCollectionChangedAction.Add;
                int index = added ? e.NewStartingIndex : e.OldStartingIndex;
                int count = (added ? e.NewItems : e.OldItems)?.Count ?? 0;
                if (index >= 0 && index < GridIndexResolver.ResolveToRecordIndex(this, lineIndex))
                    rows.SetScrollLineIndex(lineIndex + (added ? count : -count), delta);
            }

            base.OnItemsChanged(e);
            // Records of items that left the list are dropped; the others keep their state across sorts and refreshes.
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
            {
                foreach (var item in e.OldItems ?? Array.Empty<object>())
                    _records.Remove(item);
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset && _records.Count > 0)
            {
                var present = new HashSet<object>(Items.Cast<object>(), ReferenceEqualityComparer.Instance);
                foreach (var item in _records.Keys.Where(item => !present.Contains(item)).ToList())
                    _records.Remove(item);
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            // A custom sort belongs to the old view; the new one is sorted again.
            ApplySort();
        }

        /// <summary>
        /// A click on a column header sorts by that column alone: ascending first, then the other way on each click.
        /// SortColumnsChanging comes before the sort, SortColumnsChanged after it; after the sort the grid scrolls to
        /// the first row unless a SortColumnsChanging handler set CancelScroll.
        /// </summary>
        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            eventArgs.Handled = true;
            string mappingName = eventArgs.Column.SortMemberPath;
            var current = SortColumnDescriptions.FirstOrDefault(description => description.ColumnName == mappingName);
            var added = new List<SortColumnDescription>
            {
                new()
                {
                    ColumnName = mappingName,
                    SortDirection = current?.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending
                }
            };
            var removed = SortColumnDescriptions.ToList();
            var changing = new GridSortColumnsChangingEventArgs(added, removed);
            SortColumnsChanging?.Invoke(this, changing);

            _sortDeferred = true;
            try
            {
                SortColumnDescriptions.Clear();
                SortColumnDescriptions.Add(added[0]);
            }
            finally
            {
                _sortDeferred = false;
            }
            ApplySort();

            if (!changing.CancelScroll && Items.Count > 0)
                ScrollIntoView(Items[0]);
            SortColumnsChanged?.Invoke(this, new GridSortColumnsChangedEventArgs(added, removed));
        }

        private void ApplySort()
        {
            if (_sortDeferred)
                return;
            var descriptions = SortColumnDescriptions.Where(description => !string.IsNullOrEmpty(description.ColumnName)).ToList();
            foreach (var column in base.Columns)
                column.SortDirection = descriptions.FirstOrDefault(description => description.ColumnName == column.SortMemberPath)?.SortDirection;

            var comparers = descriptions
                .Select(description => SortComparers.FirstOrDefault(comparer => comparer.PropertyName == description.ColumnName)?.Comparer)
                .ToList();
            var view = ItemsSource is null ? null : CollectionViewSource.GetDefaultView(ItemsSource) as ListCollectionView;
            using (Items.DeferRefresh())
            {
                if (view is not null)
                    view.CustomSort = null;
                Items.SortDescriptions.Clear();
                if (view is not null && comparers.Any(comparer => comparer is not null))
                {
                    view.CustomSort = new ColumnsComparer(descriptions, comparers);
                }
                else
                {
                    foreach (var description in descriptions)
                        Items.SortDescriptions.Add(new SortDescription(description.ColumnName, description.SortDirection));
                }
            }
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            var element = e.OriginalSource as DependencyObject;
            while (element is not null and not DataGridRow and not SfDataGrid)
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            var info = element is DataGridRow row
                ? new GridRecordContextMenuInfo(row.Item == CollectionView.NewItemPlaceholder ? null : row.Item)
                : new GridContextMenuInfo();
            var args = new GridContextMenuEventArgs(info);
            GridContextMenuOpening?.Invoke(this, args);
            if (args.Handled)
            {
                e.Handled = true;
                return;
            }
            base.OnContextMenuOpening(e);
        }

        /// <summary>UI automation sees the grid only when coded UI is enabled.</summary>
        protected override AutomationPeer? OnCreateAutomationPeer()
            => AutomationPeerHelper.EnableCodedUI ? base.OnCreateAutomationPeer() : null;

        /// <summary>
        /// Compares by the sorted columns in order: with the column's comparer when there is one, else by the value at
        /// its mapping name; a descending column negates the result.
        /// </summary>
        private sealed class ColumnsComparer(IReadOnlyList<SortColumnDescription> descriptions, IReadOnlyList<IComparer<object?>?> comparers) : IComparer
        {
            public int Compare(object? x, object? y)
            {
                for (int i = 0; i < descriptions.Count; i++)
                {
                    int result = comparers[i]?.Compare(x, y)
                        ?? System.Collections.Comparer.Default.Compare(GetValue(x, descriptions[i].ColumnName), GetValue(y, descriptions[i].ColumnName));
                    if (result != 0)
                        return descriptions[i].SortDirection == ListSortDirection.Descending ? -result : result;
                }
                return 0;
            }

            private static object? GetValue(object? item, string path)
            {
                foreach (string name in path.Split('.'))
                    item = item?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
                return item;
            }
        }
    }

    /// <summary>A column of the grid, seen through its DataGridColumn.</summary>
    public class GridColumn
    {
        private readonly DataGridColumn _column;

        internal GridColumn(DataGridColumn column) => _column = column;

        /// <summary>The property path of the item that the column shows and sorts by.</summary>
        public string MappingName => _column.SortMemberPath;

        /// <summary>The laid-out width; setting it gives the column that fixed width in pixels.</summary>
        public double Width
        {
            get => _column.ActualWidth;
            set => _column.Width = new DataGridLength(value);
        }

        public string? HeaderText
        {
            get => _column.Header?.ToString();
            set => _column.Header = value;
        }
    }

    public class SortColumnDescription
    {
        public string ColumnName { get; set; } = string.Empty;

        public ListSortDirection SortDirection { get; set; }
    }

    public class GridSortColumnsChangingEventArgs(IList<SortColumnDescription> addedItems, IList<SortColumnDescription> removedItems) : EventArgs
    {
        public IList<SortColumnDescription> AddedItems { get; } = addedItems;

        public IList<SortColumnDescription> RemovedItems { get; } = removedItems;

        /// <summary>Keeps the grid from scrolling to the first row after this sort.</summary>
        public bool CancelScroll { get; set; }
    }

    public class GridSortColumnsChangedEventArgs(IList<SortColumnDescription> addedItems, IList<SortColumnDescription> removedItems) : EventArgs
    {
        public IList<SortColumnDescription> AddedItems { get; } = addedItems;

        public IList<SortColumnDescription> RemovedItems { get; } = removedItems;
    }

    /// <summary>Where a context menu of the grid opens; a GridRecordContextMenuInfo when it is on a row.</summary>
    public class GridContextMenuInfo
    {
    }

    public class GridRecordContextMenuInfo(object? record) : GridContextMenuInfo
    {
        /// <summary>The row's item; null on a row without one (the new-item row).</summary>
        public object? Record { get; } = record;
    }

    public class GridContextMenuEventArgs(GridContextMenuInfo contextMenuInfo) : EventArgs
    {
        public GridContextMenuInfo ContextMenuInfo { get; } = contextMenuInfo;

        /// <summary>Set by a handler to keep the context menu from opening.</summary>
        public bool Handled { get; set; }
    }

    public static class AutomationPeerHelper
    {
        /// <summary>Whether grids create UI automation peers; off until the application turns it on.</summary>
        public static bool EnableCodedUI { get; set; }
    }

    /// <summary>Row lines count the column header line first, when it is shown; record indexes count records only.</summary>
    public static class GridIndexResolver
    {
        /// <summary>Negative for the header line.</summary>
        public static int ResolveToRecordIndex(SfDataGrid dataGrid, int rowIndex) => rowIndex - dataGrid.HeaderLineCount;

        public static int ResolveToRowIndex(SfDataGrid dataGrid, int recordIndex) => recordIndex + dataGrid.HeaderLineCount;
    }
}

namespace Syncfusion.UI.Xaml.Grid.Helpers
{
    public static class GridHelper
    {
        public static VisualContainer GetVisualContainer(SfDataGrid dataGrid) => dataGrid.VisualContainer;
    }
}
