using System.Net.Http.Headers;
using FENDANIA.Downloader.AppHttpClient.Models;
using FENDANIA.Models.Shared;
using Microsoft.Extensions.Logging;
using ZalnoRia.Core.Common.Http;

namespace FENDANIA.Downloader.AppHttpClient;

/// <summary>
/// Downloads a package from its vendor's address, sending the user agent, referrer and headers the
/// catalog gives for it, and asking for a byte range when resuming.
/// </summary>
public sealed class AppHttpClient
{
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    });

    private readonly string _url;
    private readonly HttpClientOptions _options;
    private readonly ILogger? _logger;

    public AppHttpClient(string url, string? userAgent, string? referrer, ILogger? logger = null)
        : this(url, new HttpClientOptions { UserAgent = userAgent, Referrer = referrer }, logger)
    {
    }

    public AppHttpClient(string url, HttpClientOptions options, ILogger? logger = null)
    {
        _url = url;
        _options = options;
        _logger = logger;
    }

    /// <summary>What the last response said; its status stays default until response headers arrive.</summary>
    public ResponseContext ResponseContext { get; } = new();

    /// <summary>Sends the request and returns once the headers are in; the body is read from the result.</summary>
    public async Task<DownloadStreamResponse> GetDownloadResponseAsync(DownloadRangeRequest? rangeRequest, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _url);
        if (!string.IsNullOrWhiteSpace(_options.UserAgent))
            request.Headers.UserAgent.ParseAdd(_options.UserAgent);
        if (Uri.TryCreate(_options.Referrer, UriKind.Absolute, out var referrer))
            request.Headers.Referrer = referrer;
        foreach (var (name, value) in _options.Headers)
            request.Headers.TryAddWithoutValidation(name, value);
        ByteRangeSemantics.Apply(request, rangeRequest);

        _logger?.LogDebug("Downloading {Url} from byte {Start}.", _url, rangeRequest?.Start ?? 0);
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        ResponseContext.StatusCode = response.StatusCode;
        return new DownloadStreamResponse(response);
    }
}
