using System.Net;

namespace ZalnoRia.Core.Common.Http;

/// <summary>
/// A download's response, read as a stream: its status and headers (Content-Range, entity tag,
/// Last-Modified) tell whether a range request was honoured. Disposing it closes the response.
/// </summary>
public sealed class DownloadStreamResponse(HttpResponseMessage response) : IDisposable
{
    public HttpResponseMessage Response { get; } = response;

    public HttpStatusCode StatusCode => Response.StatusCode;

    public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => Response.Content.ReadAsStreamAsync(ct);

    public void Dispose() => Response.Dispose();
}
