namespace FENDANIA.App.UI.Settings;

public enum SettingsCommitOutcome
{
    Saved,
    ValidationFailed,
    StorageFailed,
    EffectsCancelled,
    EffectsFailed,
    RetryUnavailable
}
