/*
 * Defines the event ids shared by the installer's log entries, each named after its own field. Ids
 * 1101–1105 correspond to failure classifications, ids in the 1200s mark failures or events from
 * specific areas, and 1001 marks status occurrences.
 */
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Logging;

public static class QuickInstallerEventIds
{
    /// <summary>
    /// This id is never returned by ForFailureClassification; callers pass it directly.
    /// </summary>
    public static readonly EventId StatusOccurrence = new(1001, nameof(StatusOccurrence));
    public static readonly EventId UnexpectedProductFailure = new(1101, nameof(UnexpectedProductFailure));
    public static readonly EventId UnrecoverableUnsafeState = new(1102, nameof(UnrecoverableUnsafeState));
    public static readonly EventId ExpectedExternalFailure = new(1103, nameof(ExpectedExternalFailure));
    public static readonly EventId UserCancellation = new(1104, nameof(UserCancellation));
    public static readonly EventId InternalCancellation = new(1105, nameof(InternalCancellation));
    /// <summary>
    /// The 1200-range ids are picked by callers according to the area involved, not derived from a
    /// classification.
    /// </summary>
    public static readonly EventId NavigationFailure = new(1201, nameof(NavigationFailure));
    public static readonly EventId FileOperationFailure = new(1202, nameof(FileOperationFailure));
    public static readonly EventId SettingsFailure = new(1203, nameof(SettingsFailure));
    public static readonly EventId SelfUpdate = new(1204, nameof(SelfUpdate));
    public static readonly EventId StartupFailure = new(1205, nameof(StartupFailure));
    public static readonly EventId BackgroundReconciliation = new(1206, nameof(BackgroundReconciliation));
    public static readonly EventId FeedbackSubmission = new(1207, nameof(FeedbackSubmission));
    public static readonly EventId AuthenticationFailure = new(1208, nameof(AuthenticationFailure));
    public static readonly EventId IpcFailure = new(1209, nameof(IpcFailure));
    public static readonly EventId ApplicationExitFailure = new(1210, nameof(ApplicationExitFailure));

    /// <summary>
    /// Maps each of the five listed classifications to its 110x id. For example,
    /// UserRequestedCancellation gives id 1104, UserCancellation.
    /// </summary>
    public static EventId ForFailureClassification(FailureClassification classification)
    {
        return classification switch
        {
            FailureClassification.UserRequestedCancellation => UserCancellation,
            FailureClassification.InternalCancellation => InternalCancellation,
            FailureClassification.ExpectedExternalOutcome => ExpectedExternalFailure,
            FailureClassification.UnexpectedProductFailure => UnexpectedProductFailure,
            FailureClassification.UnrecoverableUnsafeState => UnrecoverableUnsafeState,
            _ => throw new ArgumentOutOfRangeException(nameof(classification))
        };
    }
}
