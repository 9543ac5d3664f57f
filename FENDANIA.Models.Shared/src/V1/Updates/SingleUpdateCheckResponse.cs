/*
 * Immutable V1 reply that pairs the matched update keys and the submission with a format string
 * for the submission URL.
 */
namespace FENDANIA.Models.Shared.V1.Updates;

public sealed record SingleUpdateCheckResponse(
    AppUpdateKeysResponse Match,
    AppSubmissionResponse Submission,
    string OpenSubmissionUrlFormat);
