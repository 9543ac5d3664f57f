/*
 * Target of an automatic update run, with a prepare call and an apply call. The prepare call can
 * be told to announce available updates. The apply call takes batch options and returns the run
 * items as a read-only list.
 */
using System.Collections.Generic;

namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateRunTarget
{
    Task PrepareAutomaticUpdateRunAsync(
        bool announceAvailableUpdates,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<AutomaticUpdateRunItem>> ApplyAutomaticUpdatesAsync(
        AutomaticUpdateBatchOptions options,
        CancellationToken cancellationToken);
}
