/*
 * Per-effect state, from not required through applying to applied, cancelled or failed.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsEffectState
{
    NotRequired,
    Applying,
    Applied,
    Cancelled,
    Failed
}
