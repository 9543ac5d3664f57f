using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Stores only server keys/timestamps needed by deletion recovery at rest.
/// It never stores plaintext diagnostic contents.
/// </summary>
public interface IDiagnosticDeletionTokenStore
{
    event EventHandler? PendingDeletionAdded;

    /// <summary>
    /// Persists a prepared key before POST, so an interrupted request can recover.
    /// </summary>
    Task RecordPreparedAsync(string token, bool pendingDeletion, CancellationToken ct);

    /// <summary>
    /// Contractually accepted response validity. A successful deletion may simply make it invalid.
    /// </summary>
    Task RecordAcceptedAsync(string token, DateTimeOffset rawExpiresUtc, bool pendingDeletion, CancellationToken ct);

    /// <summary>Atomically marks currently held tokens for deletion and prunes expired ones.</summary>
    Task QueueAllForDeletionAsync(CancellationToken ct);
    Task<IReadOnlyList<string>> GetPendingDeletionTokensAsync(CancellationToken ct);

    Task MarkDeletedAsync(string token, CancellationToken ct);
}
