/*
 * Where a dropped item lands relative to its target, or None.
 */
namespace FENDANIA.App.UI.Operations;

public enum OperationBatchReviewDropPosition
{
    None,
    Before,
    After
}
