/*
 * Merges response header dictionaries and converts them into an HttpContentHeaders object. The
 * merge protects headers that already describe a direct download and skips headers from
 * stylesheet, font and image responses. These helpers lean on the content-type rules in
 * HttpContentHelper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using ZalnoRia.Core.Common.Extensions;

namespace FENDANIA.Downloader;

public static class HttpContentExtensions
{
    /// <summary>
    /// These are matched as substrings of the incoming content-type, so "text/css" and "image/png"
    /// are both skipped.
    /// </summary>
    private static readonly List<string> _ignoredContentTypes = [
        "/css",
        "font/",
        "image/"
    ];
    
    /// <summary>
    /// Mutates and returns the same sourceHeaders instance, so callers can chain the call or ignore
    /// its result.
    /// </summary>
    public static Dictionary<string, string> AppendHeaders(this Dictionary<string, string> sourceHeaders,  
        Dictionary<string, string>? headers)
    {
        if (headers == null)
            return sourceHeaders;
        // Once the source already looks like a direct download, later responses cannot change its
        // headers.
        if (sourceHeaders.TryGetValue("content-type", out var srcContentType) &&
            srcContentType.IsDirectDownload())
            return sourceHeaders;
        if (headers.TryGetValue("content-type", out var newContentType) &&
            _ignoredContentTypes.Any(x => newContentType.Contains(x) ) )
            return sourceHeaders;
            
        // The lock guards the shared dictionary while several responses merge into it.
        lock (sourceHeaders)
        {
            foreach (var (key, value) in headers)
            {
                if (sourceHeaders.ContainsKey(key))
                {
                    var key2 = key.ToLowerInvariant();
                    var srcValue = sourceHeaders[key];
                    var newValue = value; 
                    // A smaller length never replaces a larger one: source "1000" against new
                    // "500" keeps "1000".
                    if ( key2.Equals("content-length") )
                    {
                        var srcContentLength = srcValue.GetNumbersOnly().ToInt64();
                        var newContentLength = newValue.GetNumbersOnly().ToInt64();
                        if (srcContentLength > newContentLength)
                            continue;
                    }
                    // Content-type stays put when the source value is a direct download.
                    // Last-modified stays put when the source content-type, read at the top of the
                    // method, is one.
                    if ( (!key2.Equals("content-type") || !srcValue.IsDirectDownload()) && 
                        (!key2.Equals("last-modified") || !sourceHeaders.ContainsKey("content-type") || !srcContentType.IsDirectDownload()) )
                        sourceHeaders[key] = value;
                }
                else
                    sourceHeaders.Add(key,value);
            }
        }
        return sourceHeaders;
    }

    public static HttpContentHeaders ToHttpContentHeaders(this IDictionary<string, string?> sourceHeaders)
    {
        // An empty ByteArrayContent supplies a fresh, writable HttpContentHeaders collection.
        var tmpC = new ByteArrayContent([]);
        if ( sourceHeaders == null )
            return tmpC.Headers;
        foreach (var (key, value) in sourceHeaders)
        {
            try
            {
                tmpC.Headers.TryAddWithoutValidation( key, value );
            }
            catch
            {
                // ignored intentionally
            }
        }
        return tmpC.Headers;
    }
    
    public static bool IsUrlMega(this Uri uri) => ZalnoRia.Core.Web.UriExtensions.IsUrlMega(uri);
    public static bool IsUrlMega(this string url) => new Uri(url).IsUrlMega();
}
