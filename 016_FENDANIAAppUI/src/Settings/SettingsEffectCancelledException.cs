namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Thrown by an effect to show it was cancelled on its own, apart from the caller's token.
/// </summary>
public sealed class SettingsEffectCancelledException : Exception
{
    public SettingsEffectId Effect { get; }
}
