/*
 * Extends the Syncfusion grid for app lists in three ways: it keeps expanded detail rows and
 * scroll position across presentation resets raised by a data context implementing
 * IAppsPresentationTransaction, it resizes the icon column and re-measures rows when icons or
 * density change, and it translates headers and sends sort changes to custom comparers and
 * view-model properties. Reset handling runs in two phases. Resetting records expanded items and
 * an optional anchor before the data changes. ResetCompleted then queues the restore on the
 * dispatcher so that it runs against the rebuilt records.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using ZalnoRia.InstalledApps;
using FENDANIA.App.Models;
using FENDANIA.App.UI.ViewModels;
using Microsoft.Extensions.Logging;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace FENDANIA.App.UI.Controls
{
    public partial class AppsDataGrid : SfDataGrid
    {
        /// <summary>
        /// Icon column width when icons are shown; ApplyAppIconColumnWidth picks between this and
        /// the narrower width below.
        /// </summary>
        public const double AppIconColumnWidthWithIcons = 84;
        public const double AppIconColumnWidthWithoutIcons = 52;

        /// <summary>
        /// Defaults to true; a change after load only queues a width update, which is applied on a
        /// later idle dispatcher pass.
        /// </summary>
        public static readonly DependencyProperty ShowAppIconsProperty =
            DependencyProperty.Register("ShowAppIcons", typeof(bool), typeof(AppsDataGrid),
                new PropertyMetadata(defaultValue: true, OnShowAppIconsChanged));

        /// <summary>
        /// Set while an ApplyAppIconColumnWidth call is queued, so repeated requests (Loaded plus a
        /// ShowAppIcons change) collapse into one dispatcher operation.
        /// </summary>
        private bool _appIconColumnWidthUpdatePending;
        /// <summary>
        /// Guards re-entry: RestoreNormalAppsOrder can raise SortColumnsChanged again, and this
        /// flag makes the nested call return at once.
        /// </summary>
        private bool _restoringUpdateAppsNormalOrder;
        /// <summary>
        /// The subscribed data context, kept so its events can be detached when the context changes
        /// or the grid unloads.
        /// </summary>
        private IAppsPresentationTransaction? _presentationTransaction;
        /// <summary>
        /// Anchor captured in Resetting and handed over in ResetCompleted; null when none was
        /// requested or none could be resolved.
        /// </summary>
        private ViewportAnchor? _viewportAnchor;

        static AppsDataGrid()
        {
            AutomationPeerHelper.EnableCodedUI = true;
            // Gives this grid type a change callback for the inherited compact-density flag, with
            // false as the default.
            Theming.Density.IsCompactProperty.OverrideMetadata(
                typeof(AppsDataGrid),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnDensityChanged));
        }

        /// <summary>
        /// Reference equality matches the == comparisons used on record data, so items that
        /// override Equals still map to their own record.
        /// </summary>
        private readonly HashSet<object> _expandedDetailItems = new HashSet<object>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Column mapping name to localization key, kept so headers can be translated again when
        /// the language changes.
        /// </summary>
        private readonly Dictionary<string, string> _headerLocKeys = new();

        public AppsDataGrid()
        {
            CanMaintainScrollPosition = true;
            // Headers registered through LocalizeHeaders are translated again on every language
            // change.
            ZalnoRia.Core.WPF.Localization.Loc.LanguageChanged += (_, _) => ApplyLocalizedHeaders();
            DataContextChanged += (_, args) => AttachPresentationTransaction(args.NewValue);
            // Loaded re-attaches because Unloaded detaches, so a grid that re-enters the tree gets
            // reset events again; it also applies the icon width, since changes made before load
            // are ignored.
            Loaded += (_, _) =>
            {
                AttachPresentationTransaction(DataContext);
                RequestAppIconColumnWidthUpdate();
            };
            Unloaded += (_, _) => AttachPresentationTransaction(null);
        }

        public bool ShowAppIcons
        {
            get => (bool)GetValue(ShowAppIconsProperty);
            set => SetValue(ShowAppIconsProperty, value);
        }
        private static void OnShowAppIconsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            // Changes made before load are skipped; the Loaded handler applies the current value
            // then.
            if (dependencyObject is AppsDataGrid grid && grid.IsLoaded)
            {
                grid.RequestAppIconColumnWidthUpdate();
            }
        }
        private void RequestAppIconColumnWidthUpdate()
        {
            if (_appIconColumnWidthUpdatePending)
            {
                return;
            }

            _appIconColumnWidthUpdatePending = true;
            // ContextIdle priority runs after pending layout and render work.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, ApplyAppIconColumnWidth);
        }

        private void ApplyAppIconColumnWidth()
        {
            // Cleared first so that a request made during this pass queues a new one.
            _appIconColumnWidthUpdatePending = false;
            if (!IsLoaded)
            {
                return;
            }

            // The column is found by mapping name; a grid without it is left unchanged.
            GridColumn? appIconColumn = Columns.FirstOrDefault(column => column.MappingName == nameof(SWPackageViewModel.AppIconVisible));
            if (appIconColumn is null)
            {
                return;
            }

            double targetWidth = ShowAppIcons ? AppIconColumnWidthWithIcons : AppIconColumnWidthWithoutIcons;
            // The 0.1 tolerance avoids a re-measure for rounding noise; with icons on, a width of
            // 84.05 counts as already 84.
            if (Math.Abs(appIconColumn.Width - targetWidth) < 0.1)
            {
                return;
            }

            appIconColumn.Width = targetWidth;
            // After a width change the visual container must re-measure so cells lay out at the
            // new width.
            GridHelper.GetVisualContainer(this).InvalidateMeasureInfo();
        }

        private static void OnDensityChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            if (dependencyObject is not AppsDataGrid grid || !grid.IsLoaded)
            {
                return;
            }

            // Deferred to Loaded priority so the re-measure runs after the current property change
            // has been processed.
            grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, grid.RefreshDensityRowHeights);
        }

        /// <summary>
        /// Rows take their height from their content, which the density changes, so the visual container
        /// measures them again.
        /// </summary>
        private void RefreshDensityRowHeights()
        {
            if (!IsLoaded)
            {
                return;
            }

            GridHelper.GetVisualContainer(this).InvalidateMeasureInfo();
        }

        private void AttachPresentationTransaction(object? dataContext)
        {
            // The previous source is detached first so that a context switch never leaves two
            // sources raising events into this grid.
            if (_presentationTransaction is not null)
            {
                _presentationTransaction.PresentationResetting -= PresentationTransaction_Resetting;
                _presentationTransaction.PresentationResetCompleted -= PresentationTransaction_ResetCompleted;
            }

            // A context that doesn't implement the interface leaves the field null, which turns
            // reset handling off.
            _presentationTransaction = dataContext as IAppsPresentationTransaction;
            if (_presentationTransaction is not null)
            {
                _presentationTransaction.PresentationResetting += PresentationTransaction_Resetting;
                _presentationTransaction.PresentationResetCompleted += PresentationTransaction_ResetCompleted;
            }
        }

        private void PresentationTransaction_Resetting(object? sender, AppsPresentationResetEventArgs args)
        {
            // State from an earlier reset is discarded; only rows expanded at this moment are
            // remembered.
            _expandedDetailItems.Clear();
            _viewportAnchor = null;
            if (View is null)
            {
                return;
            }

            // Data objects are stored rather than indexes because record positions can change
            // across the reset.
            foreach (RecordEntry record in View.Records.Where(record => record.IsExpanded && record.Data is not null))
            {
                _expandedDetailItems.Add(record.Data);
            }

            // The anchor is captured only when requested and the grid is loaded, since it reads
            // the visual container's scroll state.
            if (args.ViewportDisposition == AppsViewportDisposition.PreserveAnchor && IsLoaded)
            {
                _viewportAnchor = CaptureViewportAnchor();
            }
        }

        private void PresentationTransaction_ResetCompleted(object? sender, AppsPresentationResetEventArgs args)
        {
            // With no expanded rows and a plainly preserved viewport there is nothing to restore,
            // so no dispatcher work is queued.
            if (_expandedDetailItems.Count == 0 && args.ViewportDisposition == AppsViewportDisposition.Preserve)
            {
                return;
            }

            // The set and anchor are copied so that a later Resetting, which clears the fields,
            // can't change what this queued restore uses.
            object[] expandedItems = _expandedDetailItems.ToArray();
            ViewportAnchor? anchor = _viewportAnchor;
            _viewportAnchor = null;
            // Loaded priority defers the restore until the grid has rebuilt its records from the
            // new data.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                () => CompletePresentationReset(expandedItems, args.ViewportDisposition, anchor));
        }

        private void CompletePresentationReset(IReadOnlyCollection<object> expandedItems,
            AppsViewportDisposition viewportDisposition, ViewportAnchor? anchor)
        {
            // Details are expanded before scrolling, because expanded rows change the heights and
            // line indexes that the scroll position refers to.
            RestoreExpandedDetails(expandedItems);
            if (viewportDisposition == AppsViewportDisposition.ResetToOrigin)
            {
                VisualContainer visualContainer = GridHelper.GetVisualContainer(this);
                visualContainer.ScrollRows.SetScrollLineIndex(0, 0);
                visualContainer.ScrollColumns.SetScrollLineIndex(0, 0);
                visualContainer.InvalidateMeasureInfo();
            }
            else if (viewportDisposition == AppsViewportDisposition.PreserveAnchor && anchor is not null)
            {
                RestoreViewportAnchor(anchor);
            }

            _expandedDetailItems.Clear();
        }

        internal ViewportAnchor? CaptureViewportAnchor()
        {
            if (View is null)
            {
                return null;
            }

            VisualContainer visualContainer = GridHelper.GetVisualContainer(this);
            ScrollAxisBase scrollRows = visualContainer.ScrollRows;
            // lineIndex is the grid line at the top of the viewport and delta the pixel offset
            // into it; the resolver turns the line into a record position, and a line that isn't a
            // record falls outside the range checked next.
            scrollRows.GetScrollLineIndex(out int lineIndex, out double delta);
            int recordIndex = GridIndexResolver.ResolveToRecordIndex(this, lineIndex);
            // No anchor is produced for such lines, so the viewport stays where the reset leaves
            // it.
            if (recordIndex < 0 || recordIndex >= View.Records.Count)
            {
                return null;
            }

            object? item = View.Records[recordIndex].Data;
            // Anchoring by data object lets the restore find the same item after resorting; a top
            // record scrolled 8.5 pixels becomes ViewportAnchor(item, 8.5).
            return item is null ? null : new ViewportAnchor(item, delta);
        }

        internal void RestoreViewportAnchor(ViewportAnchor anchor)
        {
            if (View is null)
            {
                return;
            }

            // Reference comparison; if the reset removed the item, the scroll position is left
            // alone.
            RecordEntry? record = View.Records.FirstOrDefault(candidate => candidate.Data == anchor.Item);
            if (record is null)
            {
                return;
            }

            VisualContainer visualContainer = GridHelper.GetVisualContainer(this);
            // The record index is converted back to a grid line and the saved delta is reapplied,
            // so the item returns to the same pixel offset at the top.
            visualContainer.ScrollRows.SetScrollLineIndex(
                GridIndexResolver.ResolveToRowIndex(this, View.Records.IndexOf(record)),
                anchor.Delta);
            visualContainer.InvalidateMeasureInfo();
        }

        private void RestoreExpandedDetails(IReadOnlyCollection<object> expandedItems)
        {
            if (View is null)
            {
                return;
            }

            foreach (object item in expandedItems)
            {
                RecordEntry? record = View.Records.FirstOrDefault(candidate => candidate.Data == item);
                // Items gone after the reset, or already expanded, are skipped.
                if (record is null || record.IsExpanded)
                {
                    continue;
                }

                ExpandDetailsViewAt(View.Records.IndexOf(record));
            }
        }

        /// <summary>
        /// False for a null item, no view, or an item with no matching record.
        /// </summary>
        public bool IsDetailsExpanded(object item)
            => item is not null && View?.Records.FirstOrDefault(record => record.Data == item)?.IsExpanded is true;

        /// <summary>
        /// Does nothing when the item isn't a record in the current view.
        /// </summary>
        public void ToggleDetails(object item)
        {
            if (item is null || View is null)
            {
                return;
            }

            RecordEntry? record = View.Records.FirstOrDefault(candidate => candidate.Data == item);
            if (record is null)
            {
                return;
            }

            int recordIndex = View.Records.IndexOf(record);
            if (record.IsExpanded)
                CollapseDetailsViewAt(recordIndex);
            else
                ExpandDetailsViewAt(recordIndex);
        }

        public void LocalizeHeaders(Dictionary<string, string> mappingNameToLocKey)
        {
            // Merges into the stored map: a repeated mapping name replaces its key, and other
            // entries are kept.
            foreach ((string mappingName, string locKey) in mappingNameToLocKey)
            {
                _headerLocKeys[mappingName] = locKey;
            }
            ApplyLocalizedHeaders();
        }
        private void ApplyLocalizedHeaders()
        {
            foreach ((string mappingName, string locKey) in _headerLocKeys)
            {
                // Missing columns are skipped, but their keys stay stored and are used again on
                // every language change.
                GridColumn? column = Columns.FirstOrDefault(c => c.MappingName == mappingName);
                if (column != null)
                {
                    column.HeaderText = ZalnoRia.Core.WPF.Localization.Loc.Get(locKey);
                }
            }
        }

        public bool UseDefaultColumnSort
        {
            get { return (bool)GetValue(UseDefaultColumnSortProperty); }
            set { SetValue(UseDefaultColumnSortProperty, value); }
        }

        /// <summary>
        /// Defaults to false and is read only in OnInitialized, so a later change doesn't re-sort
        /// the grid.
        /// </summary>
        public static readonly DependencyProperty UseDefaultColumnSortProperty =
            DependencyProperty.Register(
                "UseDefaultColumnSort",
                typeof(bool),
                typeof(AppsDataGrid),
                new UIPropertyMetadata(false));

        /// <summary>
        /// A single instance is registered in SortComparers, so SortColumnsChanging can set its
        /// direction before the grid sorts.
        /// </summary>
        private readonly UpdateAppsNameSortComparer _updateAppsNameSortComparer = new();
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            base.SortColumnsChanging += DataGrid_SortColumnsChanging;
            base.SortColumnsChanged += DataGrid_SortColumnsChanged;
            base.GridContextMenuOpening += DataGrid_GridContextMenuOpening;
            // Status is compared through the nested Status property; display names use the shared
            // comparer above.
            base.SortComparers.Add(new SortComparer { Comparer = new SWStatusSortComparer(), PropertyName = "SWStatus.Status" });
            base.SortComparers.Add(new SortComparer { Comparer = _updateAppsNameSortComparer, PropertyName = "DisplayName" });

            // Update the data grid to use the default column sort if the UseDefaultColumnSort property is set to true.
            // This sorts the data grid by its display-name column.
            if (UseDefaultColumnSort)
            {
                // Apply the default column sort
                SetDefaultColumnSort();
            }
            else
            {
                // Clear all sort descriptions if the default sort is not used
                this.SortColumnDescriptions.Clear();
            }

        }

        /// <summary>
        /// Apply the default column sort to the data grid.
        /// This sorts ascending by the display-name column, if the grid has one.
        /// </summary>
        private void SetDefaultColumnSort()
        {
            // DisplayName is preferred and AppDisplayName is the fallback; with neither column
            // present, no sort is added.
            GridColumn? column = Columns.FirstOrDefault(c => c.MappingName == nameof(IUpdateSWInstaller.DisplayName))
                ?? Columns.FirstOrDefault(c => c.MappingName == nameof(IUpdateSWInstaller.AppDisplayName));
            if (column is not null)
            {
                SortColumnDescriptions.Add(new SortColumnDescription
                {
                    ColumnName = column.MappingName,
                    SortDirection = ListSortDirection.Ascending
                });
            }
        }

        public enum RowContextMenuAction
        {
            None,
            Suppress,
            SelectRecord
        }

        /// <summary>
        /// A pure decision that needs no grid: non-record menus pass through, record menus without
        /// a record are suppressed, and otherwise the row is selected first.
        /// </summary>
        public static RowContextMenuAction ResolveRowContextMenuAction(bool isRecordContextMenu, object? record)
        {
            if (!isRecordContextMenu) return RowContextMenuAction.None;
            return record is null ? RowContextMenuAction.Suppress : RowContextMenuAction.SelectRecord;
        }

        private void DataGrid_GridContextMenuOpening(object? sender, GridContextMenuEventArgs e)
        {
            var info = e.ContextMenuInfo as GridRecordContextMenuInfo;
            switch (ResolveRowContextMenuAction(info is not null, info?.Record))
            {
                case RowContextMenuAction.Suppress:
                    e.Handled = true;
                    break;
                case RowContextMenuAction.SelectRecord:
                    // Selecting the clicked row lets menu commands act on it rather than on the
                    // previous selection.
                    SelectedItem = info!.Record;
                    break;
            }
        }

        public enum UpdateAppsNameSortAction
        {
            None,
            Apply,
            Remove
        }

        /// <summary>
        /// The added column is checked first, so a change that both adds and removes DisplayName
        /// yields Apply.
        /// </summary>
        public static UpdateAppsNameSortAction ResolveUpdateAppsNameSortAction(string? addedColumnName, string? removedColumnName) =>
            addedColumnName == nameof(IUpdateSWInstaller.DisplayName) ? UpdateAppsNameSortAction.Apply :
            removedColumnName == nameof(IUpdateSWInstaller.DisplayName) ? UpdateAppsNameSortAction.Remove :
            UpdateAppsNameSortAction.None;

        private void DataGrid_SortColumnsChanging(object? sender, GridSortColumnsChangingEventArgs e)
        {
            if (ResolveUpdateAppsNameSortAction(e.AddedItems.FirstOrDefault()?.ColumnName,
                e.RemovedItems.FirstOrDefault()?.ColumnName) is var action and not UpdateAppsNameSortAction.None)
            {
                // Apply copies the new direction into the comparer; Remove resets it to ascending.
                _updateAppsNameSortComparer.SortDirection = action == UpdateAppsNameSortAction.Apply
                    ? e.AddedItems[0].SortDirection
                    : ListSortDirection.Ascending;
                // Keeps the grid from scrolling as part of this sort change.
                e.CancelScroll = true;
            }
        }

        private void DataGrid_SortColumnsChanged(object? sender, GridSortColumnsChangedEventArgs e)
        {
            // Returns at once for the nested event raised while the normal order is being
            // restored.
            if (_restoringUpdateAppsNormalOrder) return;
            // When the DisplayName sort is removed and the view model supports it, the view model
            // restores its normal order.
            if (ResolveUpdateAppsNameSortAction(e.AddedItems.FirstOrDefault()?.ColumnName,
                    e.RemovedItems.FirstOrDefault()?.ColumnName) == UpdateAppsNameSortAction.Remove
                && DataContext is IUpdateAppsNameOrderViewModel normalOrderViewModel)
            {
                try
                {
                    // try/finally clears the flag even if the restore throws, so later sort events
                    // aren't ignored.
                    _restoringUpdateAppsNormalOrder = true;
                    normalOrderViewModel.RestoreNormalAppsOrder();
                }
                finally
                {
                    _restoringUpdateAppsNormalOrder = false;
                }
            }

            // Sort state is stored only for view models that track an ordered column.
            if (DataContext is not IOrderedViewModel vm)
            {
                return;
            }

            try
            {
                // If sorting has occurred, update the OrderedColumnName and OrderedListSortDirection properties with the new description.
                if (e.AddedItems.Count > 0)
                {
                    // Only the first added description is stored, so with several sort columns the
                    // view model gets the first one.
                    SortColumnDescription sortColumnDescription = e.AddedItems[0];
                    vm.OrderedColumnName = sortColumnDescription.ColumnName;
                    vm.OrderedListSortDirection = sortColumnDescription.SortDirection;
                }
            }
            catch (Exception ex)
            {
                // The error is logged and then shown in a dialog; it isn't rethrown, so the sort
                // event still completes.
                Logging.OccurrenceLogger.TryLogOccurrence(Logging.LogHelper.LoggerFactory.CreateLogger<AppsDataGrid>(), Diagnostics.FailureOccurrence.For(ex),
                    Microsoft.Extensions.Logging.LogLevel.Error,
                    Logging.QuickInstallerEventIds.SettingsFailure, ex,
                    "Error applying application-grid sort settings before showing the error dialog.");
                ZalnoRia.Core.WPF.MessageBoxExtensions.ShowErrorMessageBox(ex, true);
            }
        }

        /// <summary>
        /// Holds the top visible item and the pixel offset of the viewport into its row.
        /// </summary>
        internal sealed record ViewportAnchor(object Item, double Delta);
    }
}
