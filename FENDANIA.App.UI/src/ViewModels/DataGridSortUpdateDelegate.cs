/*
 * Callback that receives a sorted sequence of reference-type items.
 */
namespace FENDANIA.App.UI.ViewModels;

public delegate void DataGridSortUpdateDelegate<TItem>(IEnumerable<TItem> sortedList) where TItem : class;
