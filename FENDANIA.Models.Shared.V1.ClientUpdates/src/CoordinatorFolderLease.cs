using System;
using System.IO;

namespace FENDANIA.Models.Shared.V1.ClientUpdates;

/// <summary>
/// Result of one coordinator-folder deploy attempt.
/// </summary>
/// <param name="Outcome">Outcome of the attempt.</param>
/// <param name="Exception">Exception that caused <see cref="CoordinatorFolderOutcome.Failed"/> when set.</param>
public sealed record class CoordinatorFolderResult(
    CoordinatorFolderOutcome Outcome,
    Exception? Exception = null);

/// <summary>
/// Summarizes one coordinator-folder attempt during a roots sweep.
/// </summary>
/// <param name="Folder">Absolute path of the coordinator folder.</param>
/// <param name="Result">Outcome recorded for that folder.</param>
public sealed record class CoordinatorFolderSweepEntry(string Folder, CoordinatorFolderResult Result);

/// <summary>
/// Holds the exclusive coordinator-folder writer lease while the member-update driver runs.
/// </summary>
public sealed class CoordinatorFolderLease : IDisposable
{
    /// <summary>
    /// Null when the lease was not acquired; the file stream itself is what holds the lock, so it
    /// must stay open until Dispose.
    /// </summary>
    private readonly FileStream? _stream;

    /// <summary>
    /// Internal so only this assembly can create leases, keeping Status, stream and Exception
    /// consistent with one another.
    /// </summary>
    internal CoordinatorFolderLease(
        CoordinatorLeaseStatus status,
        FileStream? stream,
        Exception? exception)
    {
        Status = status;
        // Ownership of the stream passes to the lease; callers must not dispose it separately.
        _stream = stream;
        Exception = exception;
    }

    /// <summary>
    /// Lease acquisition outcome.
    /// </summary>
    public CoordinatorLeaseStatus Status { get; }

    /// <summary>
    /// Exception when the lease could not be acquired.
    /// </summary>
    public Exception? Exception { get; }

    /// <inheritdoc />
    public void Dispose() => _stream?.Dispose();
}
