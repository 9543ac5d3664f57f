/*
 * Hands the three logging settings to LogHelper.ApplySettings when at least one of them differs
 * between the previous and current snapshots. The effect keeps no state of its own.
 */
using FENDANIA.App.Models;
using FENDANIA.App.UI.Logging;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Applies the logging choices (off, verbose, log folder) once one of them changed.
/// </summary>
public sealed class LoggingSettingsEffect : ISettingsEffect<SettingsSnapshot>
{
    private static readonly string[] LoggingValues =
    [
        nameof(SettingsModel.LogDisabled),
        nameof(SettingsModel.LogIsVerbose),
        nameof(SettingsModel.LogLocation)
    ];

    public SettingsEffectId Id => SettingsEffectId.Logging;

    public ValueTask ApplyAsync(SettingsSnapshot previous, SettingsSnapshot current, CancellationToken cancellationToken)
    {
        // Differs compares the stored text, so a change to any one of the three values reapplies
        // all three.
        if (current.Differs(previous, LoggingValues))
        {
            // Missing or unconvertible values fall back to logging on, not verbose, and an empty
            // folder.
            LogHelper.ApplySettings(
                current.Get(nameof(SettingsModel.LogDisabled), false),
                current.Get(nameof(SettingsModel.LogIsVerbose), false),
                current.Get(nameof(SettingsModel.LogLocation), string.Empty));
        }

        return ValueTask.CompletedTask;
    }
}
