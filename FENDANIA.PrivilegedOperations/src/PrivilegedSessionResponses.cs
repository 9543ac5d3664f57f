/*
 * Handshake and session-transfer replies: an acceptance flag plus an optional error.
 */
namespace FENDANIA.PrivilegedOperations;

public sealed record PrivilegedHandshakeAcknowledgement(bool IsAccepted, string? Error = null);

public sealed record PrivilegedSessionTransferAcknowledgement(bool IsAccepted, string? Error = null);
