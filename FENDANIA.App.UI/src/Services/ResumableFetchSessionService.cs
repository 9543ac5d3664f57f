#nullable enable

using System;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using FENDANIA.Models.Shared;
using Microsoft.Extensions.Logging;
using ZalnoRia.Core.Common.Http;

namespace FENDANIA.App.UI.Services
{
    /// <summary>
    /// Downloads one package into its partial file and promotes the file to its final name once
    /// its completion is proven: by length and hash when the identity can resume, else by the
    /// expected length, else (when the source does not require metadata) by the length the
    /// transport reported or a clean end of the stream. A cut download continues from the
    /// partial file with a range request; a retryable failure is tried again within the
    /// request's retry budget. Finished bytes that fail the check make the source refresh its
    /// metadata once; the file is then checked, or fetched again, against the refreshed identity.
    /// </summary>
    public sealed class ResumableFetchSessionService : IResumableFetchService
    {
        private const int BufferSize = 81920;

        private static readonly TimeSpan RetryStep = TimeSpan.FromMilliseconds(500);

        private readonly IResumableFetchStore _store;
        private readonly IFetchRetryDelay _retryDelay;
        private readonly ILogger<ResumableFetchSessionService> _logger;

        public ResumableFetchSessionService(IResumableFetchStore store, IFetchRetryDelay retryDelay,
            ILoggerFactory loggerFactory)
        {
            _store = store;
            _retryDelay = retryDelay;
            _logger = loggerFactory.CreateLogger<ResumableFetchSessionService>();
        }

        public async Task DownloadAsync(ResumableFetchRequest request, CancellationToken ct)
        {
            using IResumableFetchLease lease = _store.Acquire(request.Identity);
            ResumableFetchCandidate candidate = lease.Candidate;
            TimeSpan retryBudget = TimeSpan.FromMilliseconds(request.RetryBudgetMilliseconds);
            bool metadataRefreshed = false;
            for (int attempt = 1; ; attempt++)
            {
                long? transportLength;
                try
                {
                    (candidate, transportLength) = await FetchAsync(request, candidate, ct);
                }
                catch (Exception ex)
                {
                    FetchRetryClassification retry = FetchRetryPolicy.Classify(ex, ct);
                    TimeSpan delay = retry.RetryAfter ?? RetryStep * attempt;
                    if (!retry.IsRetryable || delay > retryBudget)
                    {
                        throw;
                    }

                    retryBudget -= delay;
                    // The sidecar holds the validators of the attempt that was cut.
                    candidate = _store.PrepareCandidate(candidate.Identity);
                    _logger.LogInformation(ex, "Fetching {FileName} over {Route} failed ({Reason}); retrying in {Delay}.",
                        candidate.Identity.FileName, request.Route, retry.Reason, delay);
                    await _retryDelay.DelayAsync(delay, ct);
                    continue;
                }

                if (await TryPromoteAsync(request, candidate, transportLength, ct))
                {
                    return;
                }

                ResumableFetchMetadataRefreshResult refresh = metadataRefreshed
                    ? ResumableFetchMetadataRefreshResult.Unavailable
                    : await request.Source.RefreshMetadataAsync(ct);
                if (refresh.Status != ResumableFetchMetadataRefreshStatus.Refreshed || refresh.Identity == null)
                {
                    _store.Discard(candidate);
                    throw new InvalidDataException(
                        $"Downloaded file {candidate.Identity.FileName} does not match its expected length or hash.");
                }

                metadataRefreshed = true;
                candidate = candidate with { Identity = refresh.Identity };
                if (await TryPromoteAsync(request, candidate, transportLength, ct))
                {
                    return;
                }

                _logger.LogInformation("Fetching {FileName} again for its refreshed metadata.", candidate.Identity.FileName);
                _store.ResetPartial(candidate);
            }
        }

        /// <summary>
        /// One attempt: asks for the bytes after the partial file and appends them, or writes the
        /// whole answer when the source sends it from the start. Returns the candidate with the
        /// validators of the answer and the total length the transport reported, if any.
        /// </summary>
        private async Task<(ResumableFetchCandidate Candidate, long? TransportLength)> FetchAsync(
            ResumableFetchRequest request, ResumableFetchCandidate candidate, CancellationToken ct)
        {
            ResumableFetchIdentity identity = candidate.Identity;
            if (!identity.CanResume)
            {
                _store.ResetPartial(candidate);
            }

            long offset = _store.GetPartialLength(candidate);
            bool resuming = offset > 0;
            string? ifRange = resuming ? candidate.ETag ?? candidate.LastModified?.ToString("R") : null;
            DownloadStreamResponse response;
            if (resuming)
            {
                request.Observer.SetResumeNegotiating(true);
            }

            try
            {
                response = await request.Source.OpenAsync(
                    new ResumableFetchOpenRequest(identity, new DownloadRangeRequest(offset, null, ifRange)), ct);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // A timeout before the response headers arrived: a request that got no HTTP status.
                throw new HttpRequestException("The download source did not answer in time.", ex);
            }
            finally
            {
                if (resuming)
                {
                    request.Observer.SetResumeNegotiating(false);
                }
            }

            using (response)
            {
                HttpResponseMessage message = response.Response;
                ByteRangeParseStatus rangeStatus = ParseContentRange(message, out ContentRangeHeaderValue? contentRange);
                switch (Decide(message.StatusCode, offset, rangeStatus, contentRange))
                {
                    case ByteRangeResponseDecision.VerifyExisting:
                        return (candidate, offset);
                    case ByteRangeResponseDecision.Reject when !message.IsSuccessStatusCode:
                        throw new FetchHttpStatusException(message.StatusCode, GetRetryAfter(message));
                    case ByteRangeResponseDecision.Reject:
                        _store.ResetPartial(candidate);
                        throw new InvalidDataException(
                            $"The download source answered a request for bytes {offset}- with Content-Range '{contentRange}'.");
                    case ByteRangeResponseDecision.RestartClean when message.StatusCode != HttpStatusCode.OK:
                        _store.ResetPartial(candidate);
                        return await FetchAsync(request, candidate, ct);
                    case ByteRangeResponseDecision.RestartClean:
                        _store.ResetPartial(candidate);
                        offset = 0;
                        break;
                }

                long? transportLength = message.StatusCode == HttpStatusCode.PartialContent
                    ? contentRange!.Length
                    : message.Content.Headers.ContentLength;
                long? totalLength = identity.ExpectedLength > 0 ? identity.ExpectedLength : transportLength;
                candidate = candidate with { ETag = message.Headers.ETag?.ToString(), LastModified = message.Content.Headers.LastModified };
                _store.SaveAttempt(candidate, candidate.ETag, candidate.LastModified);

                long completed = offset;
                request.Observer.ReportProgress(completed, totalLength);
                await using Stream input = await response.ReadAsStreamAsync(ct);
                await using FileStream output = new(candidate.PartialPath, offset > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
                byte[] buffer = new byte[BufferSize];
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    completed += read;
                    request.Observer.ReportProgress(completed, totalLength);
                }

                return (candidate, transportLength);
            }
        }

        private async Task<bool> TryPromoteAsync(ResumableFetchRequest request, ResumableFetchCandidate candidate,
            long? transportLength, CancellationToken ct)
        {
            ResumableFetchIdentity identity = candidate.Identity;
            if (identity.CanResume)
            {
                return await _store.TryPromoteVerifiedAsync(candidate, request.FinalPath, ct);
            }

            if (identity.ExpectedLength > 0)
            {
                return _store.TryPromoteLengthVerified(candidate, request.FinalPath);
            }

            if (request.Source.CompletionPolicy == ResumableFetchCompletionPolicy.RequireMetadataValidation)
            {
                return false;
            }

            return transportLength is long length
                ? _store.TryPromoteTransportLengthVerified(candidate, request.FinalPath, length)
                : _store.TryPromoteCompletedClean(candidate, request.FinalPath);
        }

        /// <summary>
        /// What to do with the answer to a request for the bytes from offset on: a 206 must start
        /// at offset; a 200 carries the whole file; a 416 for a partial that already holds the
        /// whole file means it only needs checking.
        /// </summary>
        internal static ByteRangeResponseDecision Decide(HttpStatusCode status, long offset,
            ByteRangeParseStatus rangeStatus, ContentRangeHeaderValue? contentRange) => status switch
        {
            HttpStatusCode.OK => offset == 0
                ? ByteRangeResponseDecision.WriteFromZero
                : ByteRangeResponseDecision.RestartClean,
            HttpStatusCode.PartialContent when rangeStatus == ByteRangeParseStatus.Valid && contentRange!.From == offset =>
                offset == 0 ? ByteRangeResponseDecision.WriteFromZero : ByteRangeResponseDecision.Append,
            HttpStatusCode.RequestedRangeNotSatisfiable when offset > 0 =>
                rangeStatus == ByteRangeParseStatus.Valid && contentRange!.Length == offset
                    ? ByteRangeResponseDecision.VerifyExisting
                    : ByteRangeResponseDecision.RestartClean,
            _ => ByteRangeResponseDecision.Reject
        };

        internal static ByteRangeParseStatus ParseContentRange(HttpResponseMessage message,
            out ContentRangeHeaderValue? contentRange)
        {
            contentRange = message.Content.Headers.ContentRange;
            if (contentRange != null)
            {
                return string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase)
                    ? ByteRangeParseStatus.Valid
                    : ByteRangeParseStatus.Invalid;
            }

            return message.Content.Headers.NonValidated.Contains("Content-Range")
                ? ByteRangeParseStatus.Invalid
                : ByteRangeParseStatus.Absent;
        }

        private static TimeSpan? GetRetryAfter(HttpResponseMessage message) =>
            message.Headers.RetryAfter?.Delta ?? message.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Candidate for resuming a fetch.
    /// </summary>
    public sealed record ResumableFetchCandidate(
        ResumableFetchIdentity Identity,
        string PartialPath,
        string SidecarPath,
        long Length,
        string? ETag,
        DateTimeOffset? LastModified);

    /// <summary>
    /// Inventory of partial downloads.
    /// </summary>
    public sealed record PartialDownloadInventory(int ItemCount, long Bytes);

    /// <summary>
    /// Result from deleting all.
    /// </summary>
    public sealed record PartialDeleteResult(int DeletedFileCount, long BytesReclaimed, int FailureCount);
}
