// Stand-in for the Syncfusion WPF grid, which is not served: only the members the project calls.
// The visual container is the grid's scroll viewer: its rows axis is the vertical offset (a row line is an item,
// after the column header line), its columns axis the horizontal offset (a column line is a column in display
// order).
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;

namespace Syncfusion.UI.Xaml.ScrollAxis
{
    public class VisualContainer
    {
        private readonly SfDataGrid _grid;

        internal VisualContainer(SfDataGrid grid)
        {
            _grid = grid;
            ScrollRows = new RowScrollAxis(grid);
            ScrollColumns = new ColumnScrollAxis(grid);
        }

        public ScrollAxisBase ScrollRows { get; }

        public ScrollAxisBase ScrollColumns { get; }

        /// <summary>Measures the rows and the grid again, after row heights or column widths changed.</summary>
        public void InvalidateMeasureInfo()
        {
            foreach (var row in _grid.RealizedRows())
                row.InvalidateMeasure();
            _grid.InvalidateMeasure();
        }
    }

    /// <summary>One scroll direction, in lines: the line shown first and how far it is scrolled in, in pixels.</summary>
    public abstract class ScrollAxisBase
    {
        public abstract void SetScrollLineIndex(int scrollLineIndex, double scrollLineDelta);

        public abstract void GetScrollLineIndex(out int scrollLineIndex, out double scrollLineDelta);
    }

    internal sealed class RowScrollAxis(SfDataGrid grid) : ScrollAxisBase
    {
        /// <summary>With item scrolling the offset counts items, and a row is never partly scrolled in.</summary>
        private bool IsItemScrolling(ScrollViewer viewer)
            => viewer.CanContentScroll && VirtualizingPanel.GetScrollUnit(grid) == ScrollUnit.Item;

        public override void SetScrollLineIndex(int scrollLineIndex, double scrollLineDelta)
        {
            if (grid.ScrollViewer is not { } viewer)
                return;
            int itemIndex = Math.Max(0, GridIndexResolver.ResolveToRecordIndex(grid, scrollLineIndex));
            if (IsItemScrolling(viewer))
            {
                viewer.ScrollToVerticalOffset(itemIndex);
                return;
            }
            if (itemIndex >= grid.Items.Count)
                return;

            // Pixel scrolling: bring the row in, then put its top at the viewport's top less the delta.
            var item = grid.Items[itemIndex];
            grid.ScrollIntoView(item);
            grid.UpdateLayout();
            if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row && GetViewport(viewer) is { } viewport)
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset + row.TranslatePoint(new Point(), viewport).Y + scrollLineDelta);
        }

        public override void GetScrollLineIndex(out int scrollLineIndex, out double scrollLineDelta)
        {
            scrollLineIndex = GridIndexResolver.ResolveToRowIndex(grid, 0);
            scrollLineDelta = 0;
            if (grid.ScrollViewer is not { } viewer)
                return;
            if (IsItemScrolling(viewer))
            {
                scrollLineIndex = GridIndexResolver.ResolveToRowIndex(grid, (int)viewer.VerticalOffset);
                return;
            }

            // Pixel scrolling: the first row that reaches below the viewport's top.
            if (GetViewport(viewer) is not { } viewport)
                return;
            foreach (var row in grid.RealizedRows())
            {
                double top = row.TranslatePoint(new Point(), viewport).Y;
                if (top + row.ActualHeight > 0)
                {
                    scrollLineIndex = GridIndexResolver.ResolveToRowIndex(grid, grid.ItemContainerGenerator.IndexFromContainer(row));
                    scrollLineDelta = Math.Max(0, -top);
                    return;
                }
            }
        }

        private static UIElement? GetViewport(ScrollViewer viewer)
            => viewer.Template?.FindName("PART_ScrollContentPresenter", viewer) as UIElement;
    }

    internal sealed class ColumnScrollAxis(SfDataGrid grid) : ScrollAxisBase
    {
        public override void SetScrollLineIndex(int scrollLineIndex, double scrollLineDelta)
            => grid.ScrollViewer?.ScrollToHorizontalOffset(GetLineStart(scrollLineIndex) + scrollLineDelta);

        public override void GetScrollLineIndex(out int scrollLineIndex, out double scrollLineDelta)
        {
            double offset = grid.ScrollViewer?.HorizontalOffset ?? 0;
            int count = DisplayedColumns().Count;
            scrollLineIndex = 0;
            while (scrollLineIndex + 1 < count && GetLineStart(scrollLineIndex + 1) <= offset)
                scrollLineIndex++;
            scrollLineDelta = offset - GetLineStart(scrollLineIndex);
        }

        /// <summary>The first column starts at the grid's left edge; the others after the row header and the columns before them.</summary>
        private double GetLineStart(int scrollLineIndex)
            => scrollLineIndex <= 0 ? 0 : grid.RowHeaderActualWidth + DisplayedColumns().Take(scrollLineIndex).Sum(column => column.ActualWidth);

        private List<DataGridColumn> DisplayedColumns()
            => ((DataGrid)grid).Columns.Where(column => column.Visibility == Visibility.Visible).OrderBy(column => column.DisplayIndex).ToList();
    }
}
