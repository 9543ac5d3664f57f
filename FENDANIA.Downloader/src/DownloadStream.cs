/*
 * Wraps a download stream with its headers and a callback that releases whatever owns the stream.
 */
using System.Net.Http.Headers;

namespace FENDANIA.Downloader;

public record DownloadStream(
    Stream Stream,
    string SuggestedFilename,
    HttpContentHeaders ContentHeaders,
    Dictionary<string, string> SourceHeaders,
    Action DisposeContext) : IDisposable
{
    public void Dispose()
    {
        Stream.Dispose();
        // The stream is closed first; the callback then runs only if one was given.
        DisposeContext?.Invoke();
    }
}
