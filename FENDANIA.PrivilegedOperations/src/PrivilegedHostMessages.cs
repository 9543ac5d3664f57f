namespace FENDANIA.PrivilegedOperations;

/// <summary>The host's opening message: a fresh nonce the client must prove it holds the session secret for.</summary>
public sealed record PrivilegedHostChallenge(byte[] Nonce, int HostProcessId);

/// <summary>The client's answer: its session and the HMAC of the nonce under the session secret.</summary>
public sealed record PrivilegedSessionHandshake(Guid SessionId, int ClientProcessId, byte[] Proof);

/// <summary>Hands the session to a replacement client process, proven the same way.</summary>
public sealed record PrivilegedSessionTransfer(Guid SessionId, int ReplacementProcessId, byte[] Proof);
