/*
 * Callback that takes an isBeginUpdate flag for a data grid view update.
 */
namespace FENDANIA.App.UI.ViewModels;

public delegate void DataGridViewUpdateDelegate(bool isBeginUpdate);
