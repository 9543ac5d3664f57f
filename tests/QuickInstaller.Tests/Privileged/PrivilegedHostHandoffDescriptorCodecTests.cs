/*
 * Checks that a privileged host handoff descriptor survives a trip through its text form with an
 * identical secret. The parser must refuse null, empty, unprefixed, V2-prefixed, non-Base64,
 * empty-object, short-secret and unknown-purpose input, and the serializer must throw on a short
 * secret.
 */
using FENDANIA.PrivilegedOperations;

namespace QuickInstaller.Tests.Privileged;

[TestClass]
public class PrivilegedHostHandoffDescriptorCodecTests
{
    /// <summary>
    /// Each call gets a new Guid and the current time, so separate descriptors never compare equal.
    /// The default secret is the 32 bytes 1 to 32.
    /// </summary>
    private static PrivilegedHostHandoffDescriptor Descriptor(byte[]? secret = null, PrivilegedHostHandoffPurpose purpose = PrivilegedHostHandoffPurpose.ElevatedLaunch) => new(
        purpose, PrivilegedHostLifetime.Batch, "qi-privileged-1234", 4321, Guid.NewGuid(),
        secret ?? Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(), DateTimeOffset.UtcNow.AddMinutes(1));

    [TestMethod]
    public void Descriptor_RoundTripsThroughItsText()
    {
        var descriptor = Descriptor();

        PrivilegedHostHandoffDescriptorCodec.TryDeserialize(PrivilegedHostHandoffDescriptorCodec.Serialize(descriptor), out var read).ShouldBeTrue();

        // Record equality compares the secret array by reference, so the secret is copied from the
        // parsed value here and compared element by element on the next line.
        read.ShouldBe(descriptor with { SessionSecret = read.SessionSecret });
        read.SessionSecret.ShouldBe(descriptor.SessionSecret);
    }

    [TestMethod]
    public void MalformedText_IsRejected()
    {
        var text = PrivilegedHostHandoffDescriptorCodec.Serialize(Descriptor());
        var payload = text[(text.IndexOf(':') + 1)..];
        // The JSON and Base64 are written by hand because Serialize throws on an 8-byte secret, as
        // the last assertion shows, so only the parser's own check is reached.
        var shortSecret = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Descriptor(new byte[8])));
        var unknownPurpose = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Descriptor(purpose: (PrivilegedHostHandoffPurpose)7)));

        foreach (var malformed in new[] { null, "", payload, "PRIVILEGED_HANDOFF_V2:" + payload, "PRIVILEGED_HANDOFF_V1:%%%",
                     "PRIVILEGED_HANDOFF_V1:" + Convert.ToBase64String("{}"u8.ToArray()), "PRIVILEGED_HANDOFF_V1:" + shortSecret,
                     "PRIVILEGED_HANDOFF_V1:" + unknownPurpose })
            PrivilegedHostHandoffDescriptorCodec.TryDeserialize(malformed, out _).ShouldBeFalse(malformed);

        Should.Throw<ArgumentException>(() => PrivilegedHostHandoffDescriptorCodec.Serialize(Descriptor(new byte[8])));
    }
}
