/*
 * Holds the current sort column name, which may be null, and the sort direction; both are
 * settable.
 */
using System.ComponentModel;

namespace FENDANIA.App.UI.ViewModels;

public interface IOrderedViewModel
{
    string? OrderedColumnName { get; set; }

    ListSortDirection OrderedListSortDirection { get; set; }
}
