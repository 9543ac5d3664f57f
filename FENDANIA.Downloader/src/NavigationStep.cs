/*
 * One request in a navigation sequence, with optional form data, headers, a post-request delay and
 * a settable cancel flag.
 */
using System.Collections.Generic;

namespace FENDANIA.Downloader;

public record NavigationStep( 
    string Url,
    string? SelectorRegex = null,
    string Method = "GET",
    int DelayAfterMs = 0,
    Dictionary<string, string>? PostData = null,
    Dictionary<string, string>? Headers = null)
{
    public bool Canceled { get; set; }
}
