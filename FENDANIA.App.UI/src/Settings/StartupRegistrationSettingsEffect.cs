/*
 * Reconfigures only the start-with-Windows task when its AutoStart choice changed. It goes through
 * the same elevated ConfigureAsync as the daily-update effect, so consent, host lifetime and error
 * mapping are shared.
 */
using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Enables or disables the start-with-Windows task once that choice changed; the daily update
/// task is preserved.
/// </summary>
public sealed class StartupRegistrationSettingsEffect : ISettingsEffect<SettingsSnapshot>
{
    private readonly IAutomaticUpdateTaskConfigurator _configurator;
    private readonly SettingsModel _settings;

    public StartupRegistrationSettingsEffect(IAutomaticUpdateTaskConfigurator configurator, SettingsModel settings)
    {
        _configurator = configurator ?? throw new ArgumentNullException(nameof(configurator));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public SettingsEffectId Id => SettingsEffectId.StartupRegistration;

    public async ValueTask ApplyAsync(SettingsSnapshot previous, SettingsSnapshot current, CancellationToken cancellationToken)
    {
        var autoStart = current.OwnedTasks.AutoStart;
        // Preserve means leave the task as it is, so a change to Preserve also returns here
        // without any elevation.
        if (autoStart == previous.OwnedTasks.AutoStart || autoStart == OwnedTaskDesiredState.Preserve)
        {
            return;
        }

        // Setting DailyUpdates to Preserve keeps this run off the daily task. A declined or
        // cancelled elevation surfaces as SettingsEffectCancelledException, and any other failure
        // as InvalidOperationException.
        await AutomaticUpdateTaskRegistrationSettingsEffect.ConfigureAsync(
            _configurator,
            _settings,
            current.OwnedTasks with { DailyUpdates = OwnedTaskDesiredState.Preserve },
            Id,
            cancellationToken).ConfigureAwait(false);
    }
}
