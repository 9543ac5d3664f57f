/*
 * A settings effect with an id, applied asynchronously from the previous and current snapshots.
 */
namespace FENDANIA.App.UI.Settings;

public interface ISettingsEffect<TSnapshot>
{
    SettingsEffectId Id { get; }

    ValueTask ApplyAsync(
        TSnapshot previous,
        TSnapshot current,
        CancellationToken cancellationToken);
}
