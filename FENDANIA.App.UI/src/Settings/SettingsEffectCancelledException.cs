/*
 * Thrown by an effect to report its own cancellation, carrying that effect's identifier.
 */
namespace FENDANIA.App.UI.Settings;

public sealed class SettingsEffectCancelledException : Exception
{
    public SettingsEffectCancelledException(SettingsEffectId effect, string? message)
        : base(message)
    {
        Effect = effect;
    }

    public SettingsEffectId Effect { get; }
}
