/*
 * Disposable reservation whose commit returns an integer asynchronously.
 */
namespace FENDANIA.App.UI.Services;

public interface IScheduledClientReservation : IDisposable
{
    Task<int> CommitAsync();
}
