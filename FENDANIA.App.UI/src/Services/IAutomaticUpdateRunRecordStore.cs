/*
 * Reads and saves the automatic update run record asynchronously; both calls take a cancellation
 * token.
 */
namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateRunRecordStore
{
    Task<AutomaticUpdateRunRecord> ReadAsync(
        CancellationToken cancellationToken
    );

    Task SaveAsync(
        AutomaticUpdateRunRecord record,
        CancellationToken cancellationToken
    );
}
