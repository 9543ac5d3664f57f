/*
 * Holds an update check's result; the matches, submissions and URL format may each be null.
 */
namespace FENDANIA.Models.Shared.V1.Updates;

public sealed record UpdatesCheckResultResponse(
      DateTimeOffset? DefinitionUpdateTime
    , List<AppUpdateKeysResponse>? Matches
    , List<AppSubmissionResponse>? Submissions
    , string? OpenSubmissionUrlFormat
    , List<Guid>? CheckedAppKeys = null
);
