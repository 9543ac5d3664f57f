/*
 * Keeps one anonymous analytics identifier in an IAnalyticsStateStore. It replaces the identifier
 * when the UTC year changes, grants at most one activity claim per UTC day with a retry backoff,
 * and holds identifiers queued for deletion until each is acknowledged. Every public operation
 * runs one load-modify-save cycle under a shared gate, so calls on one instance never interleave.
 * A valid identifier is 43 base64url characters that decode to 32 bytes, and the file store
 * applies the same check. A daily cycle is TryBeginActivityAsync, which returns null when no claim
 * is due, then MarkActivityAcceptedAsync once delivery is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Owns lifecycle identifier policy. Deletion requests contain only pending synthetic
/// identifiers, never product or machine secrets.
/// </summary>
public sealed class AnalyticsIdentifierManager : IDisposable
{
    /// <summary>
    /// Bound on distinct identifiers awaiting deletion. Queuing may reach exactly 16, but
    /// EnsureIdentifierCapacity refuses a new current identifier at 16. This matches the store rule
    /// that a current identifier may coexist with at most 15 pending ones.
    /// </summary>
    public const int MaxPendingDeletionIdentifiers = 16;

    private readonly IAnalyticsStateStore _store;
    private readonly IAnalyticsIdentifierGenerator _generator;
    /// <summary>
    /// Serializes each load-modify-save cycle. Without it, two overlapping calls could load the
    /// same state and the later save would drop the other's change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AnalyticsIdentifierManager(
        IAnalyticsStateStore store,
        IAnalyticsIdentifierGenerator? generator = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _generator = generator ?? CryptographicAnalyticsIdentifierGenerator.Instance;
    }

    /// <summary>Returns the current identifier, rotating it once per UTC year.</summary>
    public async Task<string> EnsureCurrentAsync(int utcYear, CancellationToken cancellationToken)
    {
        // Year 0 marks "no identifier" in the state, and the file store rejects a current
        // identifier whose year is below 2000, so such years are refused up front.
        ArgumentOutOfRangeException.ThrowIfLessThan(utcYear, 2000);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Example: an identifier stored for 2024 is returned for every 2024 call; a 2025 call
            // falls through and replaces it.
            if (state.CurrentIdentifierYear == utcYear && IsValidIdentifier(state.CurrentIdentifier))
            {
                return state.CurrentIdentifier!;
            }

            // Rotation overwrites the previous identifier without queuing it for deletion, and it
            // is refused while the deletion backlog is full.
            EnsureIdentifierCapacity(state);
            var identifier = _generator.Create();
            if (!IsValidIdentifier(identifier))
            {
                throw new InvalidOperationException("The analytics identifier generator returned an invalid value.");
            }

            await _store.SaveAsync(state with
            {
                CurrentIdentifier = identifier,
                CurrentIdentifierYear = utcYear,
                // A new annual identity must be able to contact the service immediately.
                LastAttemptUtcDayNumber = 0,
                NextAttemptUtcTicks = 0,
                LastSuccessfulUtcDayNumber = 0,
            }, cancellationToken).ConfigureAwait(false);
            return identifier;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Queues the current identifier for exactly-once deletion and immediately clears the
    /// current identity so future selections cannot reuse it before the deletion drains.
    /// </summary>
    public async Task QueueCurrentForDeletionAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // With no valid current identifier there is nothing to queue, and no save occurs.
            if (!IsValidIdentifier(state.CurrentIdentifier))
            {
                return;
            }

            // Ordinal de-duplication means re-queuing a pending identifier does not grow the list.
            // Example: 15 pending plus a new one gives 16 and succeeds; 16 plus a new one gives
            // 17, throws, and leaves the state unchanged.
            var pending = state.PendingDeletionIdentifiers
                .Append(state.CurrentIdentifier!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (pending.Length > MaxPendingDeletionIdentifiers)
            {
                throw new InvalidOperationException(
                    "The usage-analytics deletion backlog must be acknowledged before another identifier can be queued.");
            }

            // Identifier and year are cleared together because the file store requires the
            // identifier to be null exactly when the year is 0. Clearing the day counters lets the
            // next TryBeginActivityAsync claim at once with a fresh identifier.
            await _store.SaveAsync(state with
            {
                CurrentIdentifier = null,
                CurrentIdentifierYear = 0,
                PendingDeletionIdentifiers = pending,
                LastAttemptUtcDayNumber = 0,
                NextAttemptUtcTicks = 0,
                LastSuccessfulUtcDayNumber = 0,
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Atomically acquires or refreshes a retry claim for one daily activity check.</summary>
    public async Task<string?> TryBeginActivityAsync(
        DateTimeOffset utcNow,
        TimeSpan retryBackoff,
        CancellationToken cancellationToken)
    {
        // A non-zero offset would make the day number and year below describe local rather than
        // UTC time.
        if (utcNow.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A UTC timestamp is required.", nameof(utcNow));
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(retryBackoff, TimeSpan.Zero);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // DayNumber counts days from 0001-01-01, so the 0 stored after a reset never matches a
            // current day.
            var dayNumber = DateOnly.FromDateTime(utcNow.UtcDateTime).DayNumber;
            // Example: an attempt at 10:00 with a one-hour backoff stores 11:00, so a call at
            // 10:30 that day returns null and one at 11:00 proceeds. An attempt at 23:30 with a
            // two-hour backoff does not block 00:30 the next day, because the stored day no longer
            // matches.
            if (state.LastSuccessfulUtcDayNumber == dayNumber ||
                (state.LastAttemptUtcDayNumber == dayNumber && state.NextAttemptUtcTicks > utcNow.UtcTicks))
            {
                return null;
            }

            var identifier = state.CurrentIdentifier;
            // Rotation uses the UTC year of utcNow and clears the success day, so the new
            // identifier is not treated as already reported.
            if (state.CurrentIdentifierYear != utcNow.Year || !IsValidIdentifier(identifier))
            {
                EnsureIdentifierCapacity(state);
                identifier = _generator.Create();
                ValidateIdentifier(identifier);
                state = state with
                {
                    CurrentIdentifier = identifier,
                    CurrentIdentifierYear = utcNow.Year,
                    LastSuccessfulUtcDayNumber = 0,
                };
            }

            // A successful rotation is independently useful even if this particular claim
            // write is interrupted. Never start a network operation after cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            await _store.SaveAsync(state with
            {
                LastAttemptUtcDayNumber = dayNumber,
                NextAttemptUtcTicks = utcNow.Add(retryBackoff).UtcTicks,
            }, cancellationToken).ConfigureAwait(false);
            return identifier;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Commits a positive delivery acknowledgement for the daily activity.</summary>
    public async Task MarkActivityAcceptedAsync(DateOnly activityDateUtc, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Only a date equal to the current UTC day makes TryBeginActivityAsync return null for
            // the rest of that day; clearing the next-attempt time drops any pending backoff.
            await _store.SaveAsync(state with
            {
                LastSuccessfulUtcDayNumber = activityDateUtc.DayNumber,
                NextAttemptUtcTicks = 0,
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<string>> GetPendingDeletionIdentifiersAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Returns a filtered, de-duplicated copy; entries failing IsValidIdentifier are left
            // out of the result but stay in the stored state.
            return state.PendingDeletionIdentifiers
                .Where(IsValidIdentifier)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task MarkDeletionAcknowledgedAsync(string identifier, CancellationToken cancellationToken)
    {
        ValidateIdentifier(identifier);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Removes every ordinal-equal entry. An identifier that is not pending leaves the list
            // unchanged, though the state is still saved.
            await _store.SaveAsync(state with
            {
                PendingDeletionIdentifiers = state.PendingDeletionIdentifiers
                    .Where(value => !string.Equals(value, identifier, StringComparison.Ordinal))
                    .ToArray(),
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static void ValidateIdentifier(string? identifier)
    {
        if (!IsValidIdentifier(identifier))
        {
            throw new ArgumentException("A 256-bit base64url analytics identifier is required.", nameof(identifier));
        }
    }

    internal static bool IsValidIdentifier(string? identifier)
    {
        // 32 bytes encode to 44 base64 characters ending in one '=', which is 43 without padding.
        // The alphabet check rejects anything outside base64url before decoding.
        if (identifier is not { Length: 43 } ||
            identifier.Any(static character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_'))
        {
            return false;
        }

        try
        {
            // Mapping back to the standard alphabet and restoring the single '=' lets Convert
            // decode it, and a 32-byte result confirms the length.
            var padded = identifier.Replace('-', '+').Replace('_', '/') + "=";
            return Convert.FromBase64String(padded).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void EnsureIdentifierCapacity(AnalyticsLocalState state)
    {
        var pending = state.PendingDeletionIdentifiers.Distinct(StringComparer.Ordinal).Count();
        // Uses >= rather than >, because a new current identifier beside 16 pending entries would
        // fail the file store's validation on save.
        if (pending >= MaxPendingDeletionIdentifiers)
        {
            throw new InvalidOperationException(
                "Usage analytics remains off until a pending deletion is acknowledged.");
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}
