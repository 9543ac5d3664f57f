/*
 * Queues blocking conditions, counts the pending ones and presents them; the caller passes in
 * whether the window is visible and active.
 */
namespace FENDANIA.App.UI.Operations;

public interface IBlockingConditionQueue
{
    int PendingCount { get; }

    bool Enqueue(BlockingCondition condition);

    ValueTask PresentPendingAsync(bool windowIsVisibleAndActive, CancellationToken cancellationToken = default);
}
