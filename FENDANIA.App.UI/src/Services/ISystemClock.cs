/*
 * Supplies the current UTC time as a DateTimeOffset.
 */
namespace FENDANIA.App.UI.Services;

public interface ISystemClock
{
    DateTimeOffset UtcNow { get; }
}
