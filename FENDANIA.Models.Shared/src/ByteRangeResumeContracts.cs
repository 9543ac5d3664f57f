/*
 * Outcomes for resuming a download by byte range: how a range header parsed, what to do with the
 * partial file, and which hash checks the content.
 */
namespace FENDANIA.Models.Shared;

public enum ByteRangeParseStatus
{
    Absent = 0,
    Valid = 1,
    Invalid = 2,
}

public enum ByteRangeResponseDecision
{
    WriteFromZero = 0,
    Append = 1,
    VerifyExisting = 2,
    RestartClean = 3,
    Reject = 4,
}

public enum ContentHashAlgorithm
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no named algorithm.
    /// </summary>
    MD5 = 1,
    Sha256 = 2,
}
