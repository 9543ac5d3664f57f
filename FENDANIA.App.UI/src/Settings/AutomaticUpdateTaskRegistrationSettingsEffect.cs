using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Registers, changes or disables the daily automatic-update task once its choices changed; the
/// start-with-Windows task is preserved.
/// </summary>
public sealed class AutomaticUpdateTaskRegistrationSettingsEffect : ISettingsEffect<SettingsSnapshot>
{
    private readonly IAutomaticUpdateTaskConfigurator _configurator;
    private readonly SettingsModel _settings;

    public AutomaticUpdateTaskRegistrationSettingsEffect(IAutomaticUpdateTaskConfigurator configurator, SettingsModel settings)
    {
        _configurator = configurator ?? throw new ArgumentNullException(nameof(configurator));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public SettingsEffectId Id => SettingsEffectId.AutomaticUpdateTaskRegistration;

    public async ValueTask ApplyAsync(SettingsSnapshot previous, SettingsSnapshot current, CancellationToken cancellationToken)
    {
        var choices = current.OwnedTasks with { AutoStart = OwnedTaskDesiredState.Preserve };
        if (choices == previous.OwnedTasks with { AutoStart = OwnedTaskDesiredState.Preserve }
            || choices.DailyUpdates == OwnedTaskDesiredState.Preserve)
        {
            return;
        }

        await ConfigureAsync(_configurator, _settings, choices, Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the owned-task operation with administrator rights, kept until QuickInstaller closes
    /// when the user chose so. A declined or cancelled elevation cancels the effect; any other
    /// outcome than success fails it.
    /// </summary>
    internal static async Task ConfigureAsync(
        IAutomaticUpdateTaskConfigurator configurator,
        SettingsModel settings,
        OwnedTaskConfigurationChoices choices,
        SettingsEffectId effect,
        CancellationToken cancellationToken)
    {
        var hostLifetime = settings.KeepAdministratorAccessUntilQuickInstallerCloses
            ? PrivilegedHostLifetime.InteractiveSession
            : PrivilegedHostLifetime.Request;
        var result = await configurator.ConfigureOwnedTasksAsync(choices, hostLifetime, cancellationToken)
            .ConfigureAwait(false);
        switch (result.Outcome)
        {
            case PrivilegedExecutionOutcome.Succeeded:
                return;
            case PrivilegedExecutionOutcome.Cancelled or PrivilegedExecutionOutcome.ElevationDeclined:
                throw new SettingsEffectCancelledException(effect, result.Error);
            default:
                throw new InvalidOperationException(
                    $"The scheduled tasks could not be configured ({result.Outcome}, exit code {result.ExitCode}): {result.Error}");
        }
    }
}
