/*
 * Validates and carries one notification activation. The constructor rejects an empty id, blank or
 * over-long key, title and message, and undefined enum values. It also rejects a non-positive
 * expiration, and title or message text that a scan flags as credential markers, stack traces,
 * file paths or URLs with query strings. Identity pairs EventId with EventKey. The broker uses the
 * key to find the notification being replaced and the id to close only this activation.
 */
using System.Diagnostics.CodeAnalysis;

namespace FENDANIA.App.UI.Notifications;

/// <summary>Unambiguous identity of one activation of a notification cue.</summary>
public sealed record NotificationIdentity(Guid EventId, string EventKey);

/// <summary>A single validated QuickInstaller operational notification.</summary>
public sealed record NotificationEvent
{
    /// <summary>
    /// Returns true at the first of four checks that matches: marker substrings, double
    /// backslashes, drive-letter paths, and URLs with a query.
    /// </summary>
    private static bool ContainsSensitiveDiagnosticContent(string value)
    {
        // Matched case-insensitively anywhere in the text, so "Bearer " or "StackTrace" also
        // count.
        ReadOnlySpan<string> sensitiveMarkers =
        [
            "authorization:",
            "bearer ",
            "access_token=",
            "refresh_token=",
            "token=",
            "api_key=",
            "apikey=",
            "stacktrace",
            "--- end of stack trace",
            "\n   at ",
            "\neventid=",
            "\noccurrenceid=",
        ];

        foreach (var marker in sensitiveMarkers)
        {
            if (value.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // The verbatim literal is two consecutive backslashes, as in a network path.
        if (value.Contains(@"\\", StringComparison.Ordinal))
        {
            return true;
        }

        // The bound keeps index + 2 in range, and text shorter than three characters skips the
        // loop. Example: "see C:/logs" matches at 'C', ':' and '/'.
        for (var index = 0; index < value.Length - 2; index++)
        {
            if (char.IsAsciiLetter(value[index]) && value[index + 1] == ':'
                && value[index + 2] is '\\' or '/')
            {
                return true;
            }
        }

        var schemeIndex = 0;
        while ((schemeIndex = value.IndexOf("://", schemeIndex, StringComparison.Ordinal)) >= 0)
        {
            var queryIndex = value.IndexOf('?', schemeIndex + 3);
            if (queryIndex >= 0)
            {
                var whitespaceIndex = value.IndexOfAny([' ', '\t', '\r', '\n'], schemeIndex + 3);
                if (whitespaceIndex < 0 || queryIndex < whitespaceIndex)
                {
                    return true;
                }
            }

            // Skips past this match so the next search finds the following "://".
            schemeIndex += 3;
        }

        return false;
    }

    /// <summary>Initializes a validated notification event.</summary>
    public NotificationEvent(
        Guid eventId,
        string eventKey,
        string title,
        string message,
        NotificationSeverity severity,
        TimeSpan expiration,
        NotificationActionId? actionId = null)
    {
        if (eventId == Guid.Empty)
        {
            throw new ArgumentException("A notification event id is required.", nameof(eventId));
        }

        // Limits are in UTF-16 characters: key 64, title 128, message 1024.
        if (string.IsNullOrWhiteSpace(eventKey) || eventKey.Length > 64)
        {
            throw new ArgumentException("A notification event key of at most 64 characters is required.", nameof(eventKey));
        }

        if (string.IsNullOrWhiteSpace(title) || title.Length > 128)
        {
            throw new ArgumentException("A notification title of at most 128 characters is required.", nameof(title));
        }

        if (string.IsNullOrWhiteSpace(message) || message.Length > 1024)
        {
            throw new ArgumentException("A notification message of at most 1024 characters is required.", nameof(message));
        }

        if (ContainsSensitiveDiagnosticContent(title) || ContainsSensitiveDiagnosticContent(message))
        {
            throw new ArgumentException(
                "Notification content cannot contain paths, query URLs, credentials, or diagnostic traces.",
                nameof(message));
        }

        // Enum.IsDefined rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(severity))
        {
            throw new ArgumentOutOfRangeException(nameof(severity));
        }

        // The broker passes this value to Task.Delay as the expiry interval, so it must be
        // positive.
        if (expiration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(expiration));
        }

        if (actionId.HasValue && !Enum.IsDefined(actionId.GetValueOrDefault()))
        {
            throw new ArgumentOutOfRangeException(nameof(actionId));
        }

        EventId = eventId;
        EventKey = eventKey;
        Title = title;
        Message = message;
        Severity = severity;
        Expiration = expiration;
        ActionId = actionId;
    }

    /// <summary>Gets the activation identity used for replacement and removal.</summary>
    public Guid EventId { get; }
    /// <summary>Gets the stable category identity.</summary>
    public string EventKey { get; }
    /// <summary>Gets the single-line title.</summary>
    public string Title { get; }
    /// <summary>Gets the concise body text.</summary>
    public string Message { get; }
    /// <summary>Gets the validated severity.</summary>
    public NotificationSeverity Severity { get; }
    /// <summary>Gets the self-cleanup interval.</summary>
    public TimeSpan Expiration { get; }
    /// <summary>Gets the allow-listed semantic action, when one exists.</summary>
    public NotificationActionId? ActionId { get; }

    /// <summary>Gets the identity used to close or replace exactly this activation.</summary>
    public NotificationIdentity Identity => new(EventId, EventKey);
}
