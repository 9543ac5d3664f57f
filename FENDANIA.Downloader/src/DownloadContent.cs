/*
 * Holds a fetched page's text with its final URL and both header sets.
 */
using System.Net.Http.Headers;

namespace FENDANIA.Downloader;

public record DownloadContent(string CurrentUrl, 
    string Content, 
    HttpContentHeaders ContentHeaders, 
    Dictionary<string, string> SourceHeaders);
