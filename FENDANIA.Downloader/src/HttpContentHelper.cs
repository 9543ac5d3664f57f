using System.Net.Http.Headers;
using ZalnoRia.Core.Common.Extensions;

namespace FENDANIA.Downloader;

public static class HttpContentHelper
{
    public const string Binary = "binary";
    public const string OctetStream = "octet-stream";
    public const string MsStream = "x-msdownload";
    public const string MsDosStream = "x-msdos-program";
    public const string AppExe = "exe";
    public const string Zip = "zip";
    public const string Compressed = "compressed";
    public const string UrlEncoded = "www-form-urlencoded";
    public const string ApplicationX = "application/x";
    public const string ApplicationForceDL = "application/force-download";
    public const string Xml = "application/xml";
    public const string AppJavaScript = "application/x-javascript";
    public const string Plain = "text/plain";

    public static List<string> DirectDownloadContentTypes =
    [
        ApplicationX,
        Binary,
        OctetStream,
        MsStream,
        MsDosStream,
        AppExe,
        Zip,
        Compressed,
        UrlEncoded,
        ApplicationForceDL
    ];

    /// <summary>
    /// Substring test: "application/octet-stream" passes through "octet-stream".
    /// "application/x-javascript" would match "application/x" but is excluded first, as are xml,
    /// font and woff types.
    /// </summary>
    public static bool IsDirectDownload(this string contentType) =>
        !string.IsNullOrEmpty(contentType) && 
        !contentType.ContainsX(Xml) &&
        !contentType.ContainsX(AppJavaScript) &&
        !contentType.ContainsX("font") &&
        !contentType.ContainsX("woff") &&
        DirectDownloadContentTypes.Any(x => contentType.ContainsX(x));

    /// <summary>
    /// Matches header names by containment, not equality, and returns the first value of the first
    /// match. It returns null when no name matches.
    /// </summary>
    public static string? GetContentHeaderValue(
        this IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers,
        string key)
    {
        foreach (var (oKey, content) in headers)
            if (oKey.ContainsX(key))
                return content.FirstOrDefault();
        return null;
    }

    /// <summary>
    /// Blank runs are collapsed to single spaces, longest runs first. The space left between
    /// adjacent tags is then dropped. JSON and YAML content types change how RemoveLines treats
    /// line breaks.
    /// </summary>
    public static string FlattenHtmlContent(this string content, string? contentType)
    {
        content = content.RemoveLines(contentType.IsJson() || contentType.IsYaml());
        content = content
            .ReplaceX("     ", " ")
            .ReplaceX("    ", " ")
            .ReplaceX("   ", " ")
            .ReplaceX("  ", " ");
        content = content.ReplaceX("> <", "><");
        return content;
    }

    /// <summary>
    /// A null content type yields false for this check and the two after it, and the test ignores
    /// case.
    /// </summary>
    public static bool IsJson(this string? contentType) => 
        contentType?.Contains("json", StringComparison.OrdinalIgnoreCase) ?? false;

    public static bool IsYaml(this string? contentType) => 
        contentType?.Contains("yaml", StringComparison.OrdinalIgnoreCase) ?? false;

    public static bool IsXml(this string? contentType) => 
        contentType?.Contains("xml", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Returns null only when there is no header; a header without a filename gives an empty
    /// string, so callers can tell the two apart.
    /// </summary>
    public static string? GetFileNameFromContentDisposition(this ContentDispositionHeaderValue? contentDisposition)
    {
        return contentDisposition == null ? null : contentDisposition.FileName ?? string.Empty;
    }
}
