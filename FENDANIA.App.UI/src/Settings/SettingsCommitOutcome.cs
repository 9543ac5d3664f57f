/*
 * Outcomes of committing settings, separating validation, storage, effect and cancellation
 * failures.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsCommitOutcome
{
    Saved,
    NoChanges,
    ValidationFailed,
    StorageFailed,
    EffectsCancelled,
    EffectsFailed,
    RetryUnavailable,
    Cancelled
}
