using System.Collections.Generic;
namespace FENDANIA.PrivilegedOperations;
/// <summary>Resolved child payload from a bundle.</summary>
public sealed record MsixBundlePayload(MsixBundlePayloadKind Kind, string FileName, string Version, MsixProcessorArchitecture Architecture, string ResourceId, IReadOnlyList<string> Languages);
