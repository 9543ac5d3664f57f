using System.Net;
using System.Net.Http;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Result of classifying a failed fetch, with an optional server-requested wait before the next
/// attempt.
/// </summary>
internal readonly record struct FetchRetryClassification(bool IsRetryable, string Reason, TimeSpan? RetryAfter = null);
/// <summary>
/// Carries the HTTP status along with any Retry-After delay, so retry logic can honour it.
/// </summary>
internal sealed class FetchHttpStatusException(HttpStatusCode status, TimeSpan? retryAfter) : HttpRequestException($"Fetch service returned HTTP {(int)status}.", null, status) { public TimeSpan? RetryAfter { get; } = retryAfter; }
/// <summary>
/// The production delay. It is kept behind an interface so retry waits can be replaced, and
/// cancelling the token ends the wait early.
/// </summary>
internal sealed class FetchRetryDelay : IFetchRetryDelay { public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken); }
