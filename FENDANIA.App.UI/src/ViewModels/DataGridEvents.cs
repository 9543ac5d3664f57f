/*
 * Declares two delegates: one receives a sorted item sequence, the other a begin-or-end flag.
 */
namespace FENDANIA.App.UI.ViewModels
{
    public delegate void DataGridSortUpdateEventHandler<TItem>(IEnumerable<TItem> sortedList) where TItem : class;
    public delegate void DataGridViewUpdateEventHandler(bool isBeginUpdate);
}
