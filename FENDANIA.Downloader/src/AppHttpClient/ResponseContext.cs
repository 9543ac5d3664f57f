using System.Net;

namespace FENDANIA.Downloader.AppHttpClient.Models;

/// <summary>What a download's server answered.</summary>
public sealed class ResponseContext
{
    public HttpStatusCode StatusCode { get; set; }
}
