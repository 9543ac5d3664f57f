/*
 * Holds a versioned sort key as two byte arrays: a name weight and a source tie key.
 */
namespace FENDANIA.Models.Shared.V1;

public sealed record BrowseSortKeyDto(
    int Version,
    byte[] NameWeight,
    byte[] SourceTieKey);
