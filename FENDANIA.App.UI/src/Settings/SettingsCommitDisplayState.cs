/*
 * Display states of a settings commit, which keep save failures apart from effect failures after a
 * save.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsCommitDisplayState
{
    Idle,
    Saving,
    Saved,
    ValidationFailed,
    SaveFailed,
    SavedEffectCancelled,
    SavedEffectFailed
}
