/*
 * Feeds a retry loop. A cancelled token always ends retries; otherwise the exception type and any
 * HTTP status decide, giving a short reason and, for FetchHttpStatusException, the server's
 * Retry-After. FetchRetryDelay waits between attempts with Task.Delay.
 */
using System.Net;
using System.Net.Http;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Sorts a failed fetch attempt into one worth retrying (the connection or the server had a
/// passing fault) or not (cancellation, a refused request, bad data, local file errors).
/// </summary>
internal static class FetchRetryPolicy
{
    public static FetchRetryClassification Classify(Exception exception, CancellationToken cancellationToken)
    {
        // Checked first, so even a timeout or a 503 is not retried once the caller has cancelled.
        if (cancellationToken.IsCancellationRequested)
        {
            return new FetchRetryClassification(false, "Cancelled");
        }

        // Arm order matters: FetchHttpStatusException is an HttpRequestException with a status, so
        // it must come first to keep its RetryAfter. An HttpRequestException without a status got
        // no response and is retried. HttpClient reports its own timeout as a
        // TaskCanceledException wrapping a TimeoutException; any other cancellation falls to the
        // default arm.
        return exception switch
        {
            FetchHttpStatusException statusException => ClassifyStatus(statusException.StatusCode, statusException.RetryAfter),
            HttpRequestException { StatusCode: not null } requestException => ClassifyStatus(requestException.StatusCode, null),
            HttpRequestException => new FetchRetryClassification(true, "No HTTP response"),
            TaskCanceledException { InnerException: TimeoutException } => new FetchRetryClassification(true, "Timed out"),
            // A response body that ends early is reported by HttpClient as an IOException.
            HttpIOException => new FetchRetryClassification(true, "Response ended early"),
            IOException { InnerException: System.Net.Sockets.SocketException or HttpIOException } =>
                new FetchRetryClassification(true, "Connection lost"),
            _ => new FetchRetryClassification(false, exception.GetType().Name)
        };
    }

    /// <summary>
    /// A 503 with a 30-second Retry-After yields (true, "HTTP 503", 30s); a 404 yields (false,
    /// "HTTP 404") and drops any Retry-After.
    /// </summary>
    private static FetchRetryClassification ClassifyStatus(HttpStatusCode? status, TimeSpan? retryAfter) => status switch
    {
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout or HttpStatusCode.InternalServerError =>
            new FetchRetryClassification(true, $"HTTP {(int)status}", retryAfter),
        _ => new FetchRetryClassification(false, $"HTTP {(int?)status}")
    };
}

internal readonly record struct FetchRetryClassification(bool IsRetryable, string Reason, TimeSpan? RetryAfter = null);
/// <summary>
/// Passing the status to the base sets StatusCode, so it is also visible to code that catches a
/// plain HttpRequestException.
/// </summary>
internal sealed class FetchHttpStatusException(HttpStatusCode status, TimeSpan? retryAfter) : HttpRequestException($"Fetch service returned HTTP {(int)status}.", null, status) { public TimeSpan? RetryAfter { get; } = retryAfter; }
internal sealed class FetchRetryDelay : IFetchRetryDelay { public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken); }
