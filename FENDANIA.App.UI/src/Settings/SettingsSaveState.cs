/*
 * The four save states, with Idle as the zero default.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsSaveState
{
    Idle,
    Saving,
    Saved,
    Failed
}
