/*
 * Internal browse request kinds: replace, next or earlier.
 */
namespace FENDANIA.App.UI.ViewModels;

internal enum BrowseRequestKind
{
    Replace,
    Next,
    Earlier
}
