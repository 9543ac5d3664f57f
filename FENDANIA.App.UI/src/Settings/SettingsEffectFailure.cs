/*
 * Pairs a failed settings effect's identifier with its exception and failure origin.
 */
namespace FENDANIA.App.UI.Settings;

public sealed record SettingsEffectFailure(
    SettingsEffectId Effect,
    Exception Error,
    SettingsFailureOrigin Origin);
