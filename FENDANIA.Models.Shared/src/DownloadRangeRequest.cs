using System.Net.Http.Headers;

namespace FENDANIA.Models.Shared;

/// <summary>
/// The bytes to ask for: from Start to End (inclusive; open-ended when null), only if the file still
/// matches IfRange (an entity tag, or an HTTP date).
/// </summary>
public sealed record DownloadRangeRequest(long Start, long? End = null, string? IfRange = null);

public static class ByteRangeSemantics
{
    /// <summary>Puts the Range and If-Range headers of the range request on the request; nothing when there is no range.</summary>
    public static void Apply(HttpRequestMessage request, DownloadRangeRequest? range)
    {
        if (range is null)
            return;

        request.Headers.Range = new RangeHeaderValue(range.Start, range.End);
        if (string.IsNullOrEmpty(range.IfRange))
            return;

        request.Headers.IfRange = range.IfRange.StartsWith('"') || range.IfRange.StartsWith("W/")
            ? new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(range.IfRange))
            : new RangeConditionHeaderValue(DateTimeOffset.Parse(range.IfRange, System.Globalization.CultureInfo.InvariantCulture));
    }
}
