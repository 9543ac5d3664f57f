using System.Text.Json;

namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// What another process needs to take over a running privileged host: the host's pipe and process,
/// the session and its secret, and until when the offer stands.
/// </summary>
public sealed record PrivilegedHostHandoffDescriptor(
    PrivilegedHostHandoffPurpose Purpose,
    PrivilegedHostLifetime HostLifetime,
    string PipeName,
    int HostProcessId,
    Guid SessionId,
    byte[] SessionSecret,
    DateTimeOffset ExpiresAtUtc);

/// <summary>Writes a handoff descriptor as one line of text between processes, and reads it back only when well formed.</summary>
public static class PrivilegedHostHandoffDescriptorCodec
{
    private const string Prefix = "PRIVILEGED_HANDOFF_V1:";
    private const int MaximumLength = 4096;
    private const int SecretLength = 32;

    public static string Serialize(PrivilegedHostHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (!IsWellFormed(descriptor))
            throw new ArgumentException("The privileged host handoff descriptor is invalid.", nameof(descriptor));
        return Prefix + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(descriptor));
    }

    /// <summary>False for text of another format or version, undecodable text, or a descriptor with a missing or undefined part.</summary>
    public static bool TryDeserialize(string? text, out PrivilegedHostHandoffDescriptor descriptor)
    {
        descriptor = null!;
        if (text is null || text.Length > MaximumLength || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        try
        {
            var decoded = JsonSerializer.Deserialize<PrivilegedHostHandoffDescriptor>(Convert.FromBase64String(text[Prefix.Length..]));
            if (decoded is null || !IsWellFormed(decoded))
                return false;
            descriptor = decoded;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool IsWellFormed(PrivilegedHostHandoffDescriptor descriptor)
        => Enum.IsDefined(descriptor.Purpose)
           && Enum.IsDefined(descriptor.HostLifetime)
           && !string.IsNullOrWhiteSpace(descriptor.PipeName)
           && descriptor.PipeName.IndexOfAny(['\\', '/']) < 0
           && descriptor.HostProcessId > 0
           && descriptor.SessionId != Guid.Empty
           && descriptor.SessionSecret?.Length == SecretLength;
}
