namespace ZalnoRia.Core.Common.Http;

/// <summary>How to request a download from a vendor's site: the user agent, referrer and extra headers it expects.</summary>
public class HttpClientOptions
{
    public string? UserAgent { get; init; }

    public string? Referrer { get; init; }

    public Dictionary<string, string> Headers { get; init; } = [];
}
