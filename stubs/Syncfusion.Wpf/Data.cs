// Stand-in for the Syncfusion WPF grid, which is not served: only the members the project calls.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Syncfusion.Data
{
    /// <summary>A sort comparer that is told the direction of its column by its owner.</summary>
    public interface ISortDirection
    {
        ListSortDirection SortDirection { get; set; }
    }

    /// <summary>
    /// Sorts the column whose mapping name is PropertyName with Comparer, which is given the two rows' items.
    /// The grid applies the column's direction to its result (descending negates it).
    /// </summary>
    public class SortComparer
    {
        public IComparer<object?>? Comparer { get; set; }

        public string? PropertyName { get; set; }
    }

    /// <summary>One row of the grid: its item and whether its details are shown.</summary>
    public class RecordEntry
    {
        internal RecordEntry(object? data) => Data = data;

        public object? Data { get; }

        public bool IsExpanded { get; internal set; }
    }

    /// <summary>The grid's rows in display order (sorted and filtered as the grid shows them).</summary>
    public class CollectionViewAdv
    {
        private readonly Func<IList<RecordEntry>> _records;

        internal CollectionViewAdv(Func<IList<RecordEntry>> records) => _records = records;

        public ReadOnlyCollection<RecordEntry> Records => new(_records());
    }
}
