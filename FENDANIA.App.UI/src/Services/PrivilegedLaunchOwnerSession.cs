/*
 * Decides, by a message exchange, whether a second elevated copy of the app hands its launch to
 * the copy already running. The codec turns proposal, commit and abort messages into a fixed
 * prefix plus Base64-encoded JSON, and it checks each message's fields strictly when parsing. In
 * the running copy, the request handler keeps at most one pending proposal under a lock. A commit
 * carrying the same request id and this process's id consumes that proposal, while an abort, a
 * 65-second timer or Dispose releases it. The session on the elevated side tries a Reuse proposal
 * first, then a Transfer proposal, prepares and transfers its own host, and ends with a commit or
 * an abort.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// The Kind field tells the three message kinds apart, and each parser refuses a message that sets
/// a field belonging to another kind, so one text can match at most one parser.
/// </summary>
public static class PrivilegedLaunchOwnerMessageCodec
{
    /// <summary>
    /// Checked with an ordinal StartsWith before any decoding, so text without this prefix is
    /// refused without touching Base64 or JSON.
    /// </summary>
    private const string Prefix = "PRIVILEGED_OWNER_V2:";

    /// <summary>
    /// Validates the request first, so a malformed one throws here instead of being refused by the
    /// receiver. The scheduled selection is written as its integer value, and the owner process id
    /// and descriptor stay null because the proposal parser rejects them.
    /// </summary>
    public static string CreateProposal(
        PrivilegedLaunchOwnerRequest request,
        PrivilegedLaunchProposalMode mode)
    {
        ValidateRequest(request);
        return Serialize(new(
            "proposal",
            request.RequestId,
            request.Intent,
            request.ScheduledInvocation?.RequestId,
            request.ScheduledInvocation is null ? null : (int)request.ScheduledInvocation.Selection,
            mode,
            null,
            null));
    }

    /// <summary>
    /// A null descriptor makes a Reuse commit. A non-null one must be for an elevated launch and is
    /// nested as its own serialized string, which the receiver decodes with the descriptor codec.
    /// </summary>
    public static string CreateCommit(
        Guid requestId,
        int expectedOwnerProcessId,
        PrivilegedHostHandoffDescriptor? descriptor)
    {
        if (requestId == Guid.Empty)
        {
            throw new ArgumentException("A privileged owner request id is required.", nameof(requestId));
        }

        if (expectedOwnerProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedOwnerProcessId));
        }

        if (descriptor is not null && descriptor.Purpose != PrivilegedHostHandoffPurpose.ElevatedLaunch)
        {
            throw new ArgumentException(
                "Only an explicit elevated launch can be routed to an existing client.",
                nameof(descriptor));
        }

        return Serialize(new(
            "commit",
            requestId,
            null,
            null,
            null,
            null,
            expectedOwnerProcessId,
            descriptor is null ? null
                : PrivilegedHostHandoffDescriptorCodec.Serialize(descriptor)));
    }

    /// <summary>
    /// Carries only the request id and the owner process id the sender expects; the receiver must
    /// match both before it drops its pending reservation.
    /// </summary>
    public static string CreateAbort(Guid requestId, int expectedOwnerProcessId)
    {
        if (requestId == Guid.Empty)
        {
            throw new ArgumentException("A privileged owner request id is required.", nameof(requestId));
        }

        if (expectedOwnerProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedOwnerProcessId));
        }

        return Serialize(new(
            "abort",
            requestId,
            null,
            null,
            null,
            null,
            expectedOwnerProcessId,
            null));
    }

    /// <summary>
    /// A proposal carries kind, request id, intent and mode, and a scheduled invocation exactly when
    /// the intent is background; a commit field being set makes the message unrecognized.
    /// </summary>
    public static bool TryParseProposal(
        string? message,
        out PrivilegedLaunchOwnerProposal proposal)
    {
        // Assigned before any return so the out parameter is set on every path; callers may read
        // it only when the method returns true.
        proposal = null!;
        // The scheduled id and selection must be both present or both absent. For example, a
        // background proposal with a scheduled id but no selection is rejected here.
        if (!TryDeserialize(message, out var wire) || wire.Kind != "proposal"
            || wire.RequestId == Guid.Empty
            || wire.Intent is not { } intent || !Enum.IsDefined(intent)
            || wire.Mode is not { } mode || !Enum.IsDefined(mode)
            || (wire.ScheduledRequestId is null) != (wire.ScheduledSelection is null)
            || (intent == PrivilegedLaunchIntent.Background) != (wire.ScheduledRequestId is not null)
            || wire.ExpectedOwnerProcessId is not null || wire.Descriptor is not null)
        {
            return false;
        }

        ScheduledClientInvocation? scheduledInvocation = null;
        if (wire.ScheduledRequestId is { } scheduledRequestId)
        {
            // The null-forgiving access holds because the condition above requires a selection
            // whenever the scheduled id is set.
            var selection = (ScheduledUpdateSelection)wire.ScheduledSelection!.Value;
            // ScheduledUpdateSelectionContract.IsValid decides which integer selections pass, and
            // an empty scheduled id is refused as well.
            if (scheduledRequestId == Guid.Empty
                || !ScheduledUpdateSelectionContract.IsValid(selection))
            {
                return false;
            }

            scheduledInvocation = new ScheduledClientInvocation(scheduledRequestId, selection);
        }

        proposal = new PrivilegedLaunchOwnerProposal(
            new PrivilegedLaunchOwnerRequest(wire.RequestId, intent, scheduledInvocation),
            mode);
        return true;
    }

    /// <summary>
    /// A commit carries kind, request id, owner process id and, for a transfer, a well-formed
    /// descriptor for an elevated launch; any proposal field being set makes it unrecognized.
    /// </summary>
    public static bool TryParseCommit(
        string? message,
        out PrivilegedLaunchOwnerCommit commit)
    {
        commit = null!;
        // Declared outside the condition so that a descriptor decoded inside it is still available
        // when the commit is built.
        PrivilegedHostHandoffDescriptor? descriptor = null;
        // The "is not > 0" check refuses a missing, zero or negative owner process id. A nested
        // descriptor is decoded only when present, and it must be for an elevated launch.
        if (!TryDeserialize(message, out var wire) || wire.Kind != "commit"
            || wire.RequestId == Guid.Empty
            || wire.ExpectedOwnerProcessId is not > 0 || wire.Intent is not null
            || wire.Mode is not null || wire.ScheduledRequestId is not null
            || wire.ScheduledSelection is not null
            || (wire.Descriptor is not null
                && (!PrivilegedHostHandoffDescriptorCodec.TryDeserialize(wire.Descriptor, out descriptor)
                    || descriptor.Purpose != PrivilegedHostHandoffPurpose.ElevatedLaunch)))
        {
            return false;
        }

        // Value cannot be null here, because the condition above already refused a missing id.
        commit = new PrivilegedLaunchOwnerCommit(
            wire.RequestId,
            wire.ExpectedOwnerProcessId.Value,
            descriptor);
        return true;
    }

    public static bool TryParseAbort(
        string? message,
        out Guid requestId,
        out int expectedOwnerProcessId)
    {
        // These defaults are what a failed parse returns, and neither is ever accepted as a valid
        // request id or owner process id.
        requestId = Guid.Empty;
        expectedOwnerProcessId = 0;
        if (!TryDeserialize(message, out var wire) || wire.Kind != "abort"
            || wire.RequestId == Guid.Empty
            || wire.ExpectedOwnerProcessId is not > 0 || wire.Intent is not null
            || wire.Mode is not null || wire.ScheduledRequestId is not null
            || wire.ScheduledSelection is not null || wire.Descriptor is not null)
        {
            return false;
        }

        requestId = wire.RequestId;
        expectedOwnerProcessId = wire.ExpectedOwnerProcessId.Value;
        return true;
    }

    /// <summary>
    /// Applies the same intent rule as the proposal parser: a background request must carry a
    /// scheduled invocation and any other intent must not. A proposal that passes here therefore
    /// also passes on the receiving side.
    /// </summary>
    private static void ValidateRequest(PrivilegedLaunchOwnerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.RequestId == Guid.Empty
            || !Enum.IsDefined(request.Intent)
            || (request.Intent == PrivilegedLaunchIntent.Background)
                != (request.ScheduledInvocation is not null))
        {
            throw new ArgumentException("The privileged owner request is invalid.", nameof(request));
        }
    }

    /// <summary>
    /// Uses System.Text.Json defaults, so enums are written as numbers and TryDeserialize reads
    /// back the same property names.
    /// </summary>
    private static string Serialize(WireMessage message)
        => Prefix + Convert.ToBase64String(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message));

    /// <summary>
    /// Returns false instead of throwing for null, a missing prefix, bad Base64, malformed JSON or
    /// a JSON null, so Handle can try each parser in turn.
    /// </summary>
    private static bool TryDeserialize(string? message, out WireMessage wire)
    {
        wire = null!;
        if (message is null || !message.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var decoded = System.Text.Json.JsonSerializer.Deserialize<WireMessage>(
                Convert.FromBase64String(message[Prefix.Length..]));
            if (decoded is null)
            {
                return false;
            }

            wire = decoded;
            return true;
        }
        catch (Exception exception)
            when (exception is FormatException
                or System.Text.Json.JsonException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// One shape serves all three kinds, and nullable fields let each parser see what was sent. A
    /// missing RequestId deserializes as Guid.Empty and a missing Kind as null, and every parser
    /// refuses both.
    /// </summary>
    private sealed record WireMessage(
        string Kind,
        Guid RequestId,
        PrivilegedLaunchIntent? Intent,
        Guid? ScheduledRequestId,
        int? ScheduledSelection,
        PrivilegedLaunchProposalMode? Mode,
        int? ExpectedOwnerProcessId,
        string? Descriptor);
}

/// <summary>
/// IsRecognized says whether the message parsed as one of the three kinds, and IsAccepted whether
/// it was acted on. ActivateWindow is true only for an accepted commit of a manual launch.
/// </summary>
public sealed record PrivilegedLaunchOwnerHandlingResult(
    bool IsRecognized,
    bool IsAccepted,
    bool ActivateWindow = false);

/// <summary>
/// Runs in the copy that is already running. The field _pending holds the single reservation, and
/// whichever path takes it out under _sync must dispose it.
/// </summary>
public sealed class PrivilegedLaunchOwnerRequestHandler
    : IPrivilegedLaunchOwnerRequestHandler,
      IDisposable
{
    /// <summary>
    /// An accepted proposal that gets no commit or abort within this time is dropped by Expire, and
    /// its scheduled reservation is disposed.
    /// </summary>
    private static readonly TimeSpan ReservationLifetime = TimeSpan.FromSeconds(65);

    private readonly IPrivilegedHostHandoffClient _client;
    private readonly IScheduledClientSession _scheduledSession;
    /// <summary>
    /// Commits and aborts are honored only when their expected owner process id equals this value,
    /// so a message aimed at another process is refused.
    /// </summary>
    private readonly int _currentProcessId;
    private readonly object _sync = new();
    private PendingRequest? _pending;

    /// <summary>
    /// With this constructor every background proposal is refused, because
    /// UnavailableScheduledClientSession.TryReserve returns null.
    /// </summary>
    public PrivilegedLaunchOwnerRequestHandler(
        IPrivilegedHostHandoffClient client)
        : this(
            client,
            UnavailableScheduledClientSession.Instance,
            Environment.ProcessId)
    {
    }

    public PrivilegedLaunchOwnerRequestHandler(
        IPrivilegedHostHandoffClient client,
        IScheduledClientSession scheduledSession)
        : this(client, scheduledSession, Environment.ProcessId)
    {
    }

    /// <summary>
    /// Lets the owner process id be supplied directly; it must be positive, like the ids the codec
    /// accepts.
    /// </summary>
    internal PrivilegedLaunchOwnerRequestHandler(
        IPrivilegedHostHandoffClient client,
        IScheduledClientSession scheduledSession,
        int currentProcessId)
    {
        _client = client
            ?? throw new ArgumentNullException(nameof(client));
        _scheduledSession = scheduledSession
            ?? throw new ArgumentNullException(nameof(scheduledSession));

        if (currentProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(currentProcessId));
        }

        _currentProcessId = currentProcessId;
    }

    /// <summary>
    /// Tries the proposal, commit and abort parsers in that order. A message that matches none of
    /// them is reported as unrecognized and not accepted.
    /// </summary>
    public PrivilegedLaunchOwnerHandlingResult Handle(string? message)
    {
        if (PrivilegedLaunchOwnerMessageCodec.TryParseProposal(
            message, out var proposal))
        {
            return new(true, TryReserve(proposal));
        }

        if (PrivilegedLaunchOwnerMessageCodec.TryParseCommit(
            message, out var commit))
        {
            return Commit(commit);
        }

        if (!PrivilegedLaunchOwnerMessageCodec.TryParseAbort(
            message, out var requestId, out var expectedOwnerProcessId))
        {
            return new(false, false);
        }

        return new(true, Abort(requestId, expectedOwnerProcessId));
    }

    /// <summary>
    /// Accepts a proposal only when its mode agrees with this copy's state. Reuse needs a verified
    /// retained host, and a background intent also needs a host kept until the client exits;
    /// Transfer needs the opposite. Example: a background Reuse proposal with a verified host that
    /// is not kept until exit gets hasVerifiedHost false, so it is refused.
    /// </summary>
    private bool TryReserve(PrivilegedLaunchOwnerProposal proposal)
    {
        IScheduledClientReservation? scheduledReservation = null;
        // The scheduled reservation is taken before the host check, so a background proposal the
        // scheduled session will not reserve is refused without calling the client.
        if (proposal.Request.Intent == PrivilegedLaunchIntent.Background
            && proposal.Request.ScheduledInvocation is { } invocation)
        {
            scheduledReservation = _scheduledSession.TryReserve(
                invocation.RequestId,
                invocation.Selection);
            if (scheduledReservation is null)
            {
                return false;
            }
        }

        try
        {
            // Handle is synchronous, so the async check is blocked on here.
            var hasVerifiedHost = _client.HasVerifiedRetainedHostAsync(
                CancellationToken.None).GetAwaiter().GetResult()
                && (proposal.Request.Intent != PrivilegedLaunchIntent.Background
                    || _client.RetainedHostKeptUntilClientExits);
            if (hasVerifiedHost != (proposal.Mode
                == PrivilegedLaunchProposalMode.Reuse))
            {
                return false;
            }

            // Reserve only after validation. Adoption is then gated by the
            // short-lived request id and owner process id supplied by launch.
            var pending = new PendingRequest(proposal, scheduledReservation);
            lock (_sync)
            {
                // A second proposal that arrives while one is pending is refused instead of
                // replacing it, and the finally block disposes the reservation it had taken.
                if (_pending is not null)
                {
                    return false;
                }

                _pending = pending;
                // Cleared so the finally block does not dispose the reservation, which now belongs
                // to the pending request.
                scheduledReservation = null;
                pending.StartExpiry(() => Expire(pending));
            }

            return true;
        }
        finally
        {
            // Disposes the scheduled reservation on every refusal or exception path; it is already
            // null once ownership has moved to the pending request.
            scheduledReservation?.Dispose();
        }
    }

    /// <summary>
    /// Takes the pending request out under the lock before any slow work, so a concurrent abort or
    /// expiry cannot release it. From then on this method owns it and disposes it, even when the
    /// commit is refused.
    /// </summary>
    private PrivilegedLaunchOwnerHandlingResult Commit(
        PrivilegedLaunchOwnerCommit commit)
    {
        PendingRequest? pending;
        lock (_sync)
        {
            // Only one proposal can own the retained host lifecycle at once.
            if (_pending is null
                || _pending.Proposal.Request.RequestId != commit.RequestId
                || commit.ExpectedOwnerProcessId != _currentProcessId)
            {
                return new(true, false);
            }

            pending = _pending;
            _pending = null;
        }

        // Disposing cancels the expiry timer and releases any scheduled reservation that was not
        // taken below.
        using var ownedPending = pending;
        var expectsDescriptor = ownedPending.Proposal.Mode
            == PrivilegedLaunchProposalMode.Transfer;
        // A Transfer proposal must be committed with a descriptor and a Reuse proposal without
        // one. On a mismatch the commit is refused and the reservation is still released.
        if (expectsDescriptor != (commit.Descriptor is not null))
        {
            return new(true, false);
        }

        // A Transfer adopts the handed-over host. A Reuse checks again that the retained host is
        // verified, since that result can change after the proposal.
        var accepted = expectsDescriptor
            ? _client.AdoptAsync(
                commit.Descriptor!,
                ownedPending.Proposal.Request.Intent,
                CancellationToken.None)
                .GetAwaiter().GetResult()
            : _client.HasVerifiedRetainedHostAsync(CancellationToken.None)
                .GetAwaiter().GetResult();
        if (!accepted)
        {
            return new(true, false);
        }

        // Taken out so the pending request's Dispose does not also release it; the using block
        // below disposes it after committing.
        var scheduledReservation = ownedPending.TakeScheduledReservation();
        if (scheduledReservation is not null)
        {
            using (scheduledReservation)
            {
                // Only a task that has already completed successfully is inspected. A result of 2
                // or 7 refuses the commit, while any other result, or a task still running, counts
                // as accepted.
                var runTask = scheduledReservation.CommitAsync();
                if (runTask.IsCompletedSuccessfully
                    && runTask.Result is 2 or 7)
                {
                    return new(true, false);
                }
            }
        }

        // The window is activated only for a manual launch; other accepted intents leave the
        // window alone.
        return new(
            true,
            true,
            ownedPending.Proposal.Request.Intent == PrivilegedLaunchIntent.Manual);
    }

    /// <summary>
    /// Releases the pending request only when both the request id and the expected owner process id
    /// match; otherwise it returns false and the reservation stays in place.
    /// </summary>
    private bool Abort(Guid requestId, int expectedOwnerProcessId)
    {
        PendingRequest? pending;
        lock (_sync)
        {
            if (_pending is null || _pending.Proposal.Request.RequestId != requestId
                || expectedOwnerProcessId != _currentProcessId)
            {
                return false;
            }

            pending = _pending;
            _pending = null;
        }

        pending.Dispose();
        return true;
    }

    private void Expire(PendingRequest pending)
    {
        lock (_sync)
        {
            // The reference comparison makes a late timer harmless. If this request was committed,
            // aborted or released, _pending holds something else and nothing is done.
            if (!ReferenceEquals(_pending, pending))
            {
                return;
            }

            _pending = null;
        }

        pending.Dispose();
    }

    /// <summary>
    /// Releases any pending request, which cancels its timer and disposes its scheduled
    /// reservation.
    /// </summary>
    public void Dispose()
    {
        PendingRequest? pending;
        lock (_sync)
        {
            pending = _pending;
            _pending = null;
        }

        pending?.Dispose();
    }

    /// <summary>
    /// Interlocked exchanges ensure the reservation and the timer are each handed out or disposed
    /// at most once, even when the timer thread and a handler thread race.
    /// </summary>
    private sealed class PendingRequest : IDisposable
    {
        private IScheduledClientReservation? _scheduledReservation;
        private CancellationTokenSource? _expiry;

        public PendingRequest(
            PrivilegedLaunchOwnerProposal proposal,
            IScheduledClientReservation? scheduledReservation)
        {
            _scheduledReservation = scheduledReservation;
            Proposal = proposal;
        }

        public PrivilegedLaunchOwnerProposal Proposal { get; }

        public void StartExpiry(Action expire)
        {
            _expiry = new();
            // The returned task is not awaited; ExpireAsync ends quietly when the token is
            // cancelled.
            ExpireAsync(expire, _expiry.Token);
        }

        public IScheduledClientReservation? TakeScheduledReservation()
            => Interlocked.Exchange(ref _scheduledReservation, null);

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op for the timer, and cancelling stops the
            // delay so expire is not called for a request already released.
            var expiry = Interlocked.Exchange(ref _expiry, null);
            if (expiry is not null)
            {
                expiry.Cancel();
                expiry.Dispose();
            }

            Interlocked.Exchange(ref _scheduledReservation, null)?.Dispose();
        }

        private static async Task ExpireAsync(
            Action expire,
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(ReservationLifetime, cancellationToken)
                    .ConfigureAwait(false);
                expire();
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The session used when none is supplied: it reports that it is not running, never reserves
    /// and raises no events.
    /// </summary>
    private sealed class UnavailableScheduledClientSession : IScheduledClientSession
    {
        public static UnavailableScheduledClientSession Instance { get; } = new();

        public bool IsRunning => false;

        /// <summary>
        /// The accessors discard every handler, so subscribers are never called.
        /// </summary>
        public event Action<Guid, Task<int>>? RunAccepted
        {
            add
            {
            }
            remove
            {
            }
        }

        public IScheduledClientReservation? TryReserve(
            Guid requestId,
            ScheduledUpdateSelection selection)
            => null;

        /// <summary>
        /// Completes at once with 7, the same value that Commit treats as a refusal.
        /// </summary>
        public Task<int> RunAsync(
            Guid requestId,
            ScheduledUpdateSelection selection)
            => Task.FromResult(7);

        public void RequestStop()
        {
        }
    }
}

/// <summary>
/// The side of a second, elevated copy that offers its launch to the running copy instead of
/// running beside it. It first proposes that the running copy reuse the host it already retains;
/// when that is refused, it proposes to hand over a host of its own, prepares it, binds its
/// session to the running copy's process and commits. A transfer proposal that is accepted but
/// cannot be committed is aborted, so the running copy frees its reservation at once.
/// </summary>
public sealed class PrivilegedLaunchOwnerSession
{
    private readonly IPrivilegedHostHandoffClient _client;
    private readonly Func<string, CancellationToken, Task<int?>> _sendToOwner;

    /// <param name="client">The privileged-host client of this elevated copy.</param>
    /// <param name="sendToOwner">
    /// Sends one message to the running copy and returns its process id when it accepted the
    /// message, or null when it refused it or could not be reached.
    /// </param>
    public PrivilegedLaunchOwnerSession(
        IPrivilegedHostHandoffClient client,
        Func<string, CancellationToken, Task<int?>> sendToOwner)
    {
        _client = client
            ?? throw new ArgumentNullException(nameof(client));
        _sendToOwner = sendToOwner
            ?? throw new ArgumentNullException(nameof(sendToOwner));
    }

    /// <summary>
    /// True when the running copy took the launch over, so this copy can exit; false when this
    /// copy must go on by itself.
    /// </summary>
    public async Task<bool> TryHandOverAsync(
        PrivilegedLaunchIntent intent,
        ScheduledClientInvocation? scheduledInvocation,
        CancellationToken cancellationToken)
    {
        // One fresh request id serves both proposals and the later commit or abort. Reusing it is
        // possible because a refused Reuse proposal leaves nothing pending in the running copy.
        var request = new PrivilegedLaunchOwnerRequest(Guid.NewGuid(), intent, scheduledInvocation);
        var reuseOwner = await _sendToOwner(
            PrivilegedLaunchOwnerMessageCodec.CreateProposal(request, PrivilegedLaunchProposalMode.Reuse),
            cancellationToken).ConfigureAwait(false);
        // When Reuse is accepted, no host is prepared. The commit names the process that answered,
        // and it succeeds only if that same process answers again.
        if (reuseOwner is { } reuseOwnerProcessId)
        {
            return await _sendToOwner(
                PrivilegedLaunchOwnerMessageCodec.CreateCommit(request.RequestId, reuseOwnerProcessId, null),
                cancellationToken).ConfigureAwait(false) == reuseOwnerProcessId;
        }

        // Reached when the Reuse proposal was refused or got no reply.
        var transferOwner = await _sendToOwner(
            PrivilegedLaunchOwnerMessageCodec.CreateProposal(request, PrivilegedLaunchProposalMode.Transfer),
            cancellationToken).ConfigureAwait(false);
        if (transferOwner is not { } ownerProcessId)
        {
            return false;
        }

        PrivilegedHostHandoffDescriptor descriptor;
        PrivilegedHostTransferResult transfer;
        try
        {
            // The running copy keeps the host until it exits: a background run depends on that,
            // and an explicit elevated launch asks for administrator access for the session.
            descriptor = await _client.PrepareHandoffAsync(
                PrivilegedHostLifetime.InteractiveSession,
                PrivilegedHostHandoffPurpose.ElevatedLaunch,
                cancellationToken).ConfigureAwait(false);
            // Binds the prepared host to the process id taken from the running copy's reply to the
            // Transfer proposal.
            transfer = await _client.TransferToAsync(descriptor, ownerProcessId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Sent with CancellationToken.None through AbortAsync, so it still goes out when the
            // failure came from the caller's cancelled token. Its reply is ignored, and the
            // original exception is rethrown.
            await AbortAsync(request.RequestId, ownerProcessId).ConfigureAwait(false);
            throw;
        }

        // A transfer that completes without moving the host is also aborted, but it is reported as
        // false instead of an exception.
        if (!transfer.IsTransferred)
        {
            await AbortAsync(request.RequestId, ownerProcessId).ConfigureAwait(false);
            return false;
        }

        // The descriptor was prepared for an elevated launch, which is the only purpose
        // CreateCommit accepts. Success needs the same process that accepted the proposal to
        // accept this commit.
        return await _sendToOwner(
            PrivilegedLaunchOwnerMessageCodec.CreateCommit(request.RequestId, ownerProcessId, descriptor),
            cancellationToken).ConfigureAwait(false) == ownerProcessId;
    }

    /// <summary>
    /// Ignores the caller's token so an abort is still delivered after that token has been
    /// cancelled.
    /// </summary>
    private Task<int?> AbortAsync(Guid requestId, int ownerProcessId)
        => _sendToOwner(
            PrivilegedLaunchOwnerMessageCodec.CreateAbort(requestId, ownerProcessId),
            CancellationToken.None);
}
