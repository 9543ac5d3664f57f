using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// What a privileged host is started with: the pipe it listens on, the session its client must prove, the client
/// process it serves and how long it stays.
/// </summary>
public sealed record PrivilegedHostStartArguments(
    string PipeName,
    PrivilegedSessionBinding Session,
    int ClientProcessId,
    PrivilegedHostLifetime Lifetime)
{
    private const int SecretLength = 32;

    public IReadOnlyList<string> ToArguments()
        =>
        [
            "--pipe", PipeName,
            "--session", Session.SessionId.ToString("N"),
            "--secret", Convert.ToBase64String(Session.SessionSecret),
            "--client-pid", ClientProcessId.ToString(CultureInfo.InvariantCulture),
            "--lifetime", Lifetime.ToString()
        ];

    /// <summary>False unless each of the five switches comes once with a well-formed value, and nothing else.</summary>
    public static bool TryParse(IReadOnlyList<string> arguments, out PrivilegedHostStartArguments startArguments)
    {
        startArguments = null!;
        if (arguments.Count != 10)
            return false;

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < arguments.Count; i += 2)
        {
            if (!values.TryAdd(arguments[i], arguments[i + 1]))
                return false;
        }

        var secret = new byte[SecretLength + 1];
        if (!values.TryGetValue("--pipe", out var pipeName) || string.IsNullOrWhiteSpace(pipeName)
            || pipeName.IndexOfAny(['\\', '/']) >= 0
            || !values.TryGetValue("--session", out var sessionText)
            || !Guid.TryParseExact(sessionText, "N", out var sessionId) || sessionId == Guid.Empty
            || !values.TryGetValue("--secret", out var secretText)
            || !Convert.TryFromBase64String(secretText, secret, out var secretLength) || secretLength != SecretLength
            || !values.TryGetValue("--client-pid", out var clientText)
            || !int.TryParse(clientText, NumberStyles.None, CultureInfo.InvariantCulture, out var clientProcessId)
            || clientProcessId <= 0
            || !values.TryGetValue("--lifetime", out var lifetimeText)
            || !Enum.TryParse<PrivilegedHostLifetime>(lifetimeText, out var lifetime) || !Enum.IsDefined(lifetime))
            return false;

        startArguments = new PrivilegedHostStartArguments(
            pipeName,
            new PrivilegedSessionBinding(sessionId, secret[..SecretLength]),
            clientProcessId,
            lifetime);
        return true;
    }
}

/// <summary>
/// One message on the privileged host pipe: a version byte, the length in four little-endian bytes, then the envelope
/// as UTF-8 JSON. A client proves its session by the HMAC-SHA256, under the session secret, of the host's nonce and a
/// process id: its own in a handshake, the replacement's in a transfer.
/// </summary>
public static class PrivilegedHostWire
{
    public const byte ProtocolVersion = 1;
    public const int MaximumMessageLength = 1024 * 1024;
    private const int HeaderLength = 5;

    public static async Task WriteAsync(Stream stream, PrivilegedHostEnvelope envelope, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(envelope);
        if (payload.Length > MaximumMessageLength)
            throw new PrivilegedWireException(PrivilegedWireFailure.Oversized);

        var message = new byte[HeaderLength + payload.Length];
        message[0] = ProtocolVersion;
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(1), payload.Length);
        payload.CopyTo(message, HeaderLength);
        await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Throws PrivilegedWireException when the stream ends early or the message is not a well-formed envelope.</summary>
    public static async Task<PrivilegedHostEnvelope> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderLength];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        if (header[0] != ProtocolVersion)
            throw new PrivilegedWireException(PrivilegedWireFailure.UnsupportedVersion);

        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        if (length > MaximumMessageLength)
            throw new PrivilegedWireException(PrivilegedWireFailure.Oversized);
        if (length <= 0)
            throw new PrivilegedWireException(PrivilegedWireFailure.Malformed);

        var payload = new byte[length];
        await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<PrivilegedHostEnvelope>(payload)
                ?? throw new PrivilegedWireException(PrivilegedWireFailure.Malformed);
        }
        catch (JsonException)
        {
            throw new PrivilegedWireException(PrivilegedWireFailure.Malformed);
        }
    }

    public static byte[] CreateProof(PrivilegedSessionBinding session, byte[] nonce, int processId)
    {
        var data = new byte[nonce.Length + sizeof(int)];
        nonce.CopyTo(data, 0);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(nonce.Length), processId);
        return HMACSHA256.HashData(session.SessionSecret, data);
    }

    /// <summary>Compares in fixed time, so a wrong proof tells nothing about the right one.</summary>
    public static bool IsValidProof(PrivilegedSessionBinding session, byte[] nonce, int processId, byte[]? proof)
        => proof is not null && CryptographicOperations.FixedTimeEquals(CreateProof(session, nonce, processId), proof);

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            throw new PrivilegedWireException(PrivilegedWireFailure.Truncated);
        }
    }
}

public sealed class PrivilegedWireException(PrivilegedWireFailure failure)
    : IOException($"The privileged host message was refused: {failure}.")
{
    public PrivilegedWireFailure Failure { get; } = failure;
}
