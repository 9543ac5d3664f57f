/*
 * Declares a message record with optional protocol fields and a record reporting whether a
 * handshake was accepted.
 */
namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// Each member defaults to null or false, so a sender sets only the parts it needs.
/// </summary>
public sealed record PrivilegedHostEnvelope(
    PrivilegedHostChallenge? Challenge = null,
    PrivilegedSessionHandshake? Handshake = null,
    PrivilegedHandshakeAcknowledgement? HandshakeAcknowledgement = null,
    PrivilegedSessionTransfer? Transfer = null,
    PrivilegedSessionTransferAcknowledgement? TransferAcknowledgement = null,
    PrivilegedOperationRequest? Request = null,
    bool Release = false,
    PrivilegedExecutionResult? Result = null);

public sealed record PrivilegedHandshakeResult(
    bool IsValid,
    string? Error,
    PrivilegedSessionBinding? Session)
{
    /// <summary>
    /// Builds a rejection carrying the given error text and no session binding.
    /// </summary>
    public static PrivilegedHandshakeResult Invalid(string error)
    {
        return new PrivilegedHandshakeResult(false, error, null);
    }
}
