/*
 * Resolves a final download URL and a display version by running an ordered list of search steps
 * against one shared OnlineFileClient. ProcessDownloadSearch fetches the client's current URL
 * through GetProcessDownloadFileResult for each step. When the response is a page, it pulls the
 * next link out with GetPageUrl and writes it back to the client, so each step starts from the URL
 * the previous one left. Versions come from GetPageVersion, are checked against remote files by
 * TestUrlByVersion, and can be put into a URL format. GetContentPos locates the n-th literal or
 * regex match for both the link and version searches.
 */
using ZalnoRia.Core.Common.Http;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using ZalnoRia.Core.Common;
using System.Collections;
using System.Diagnostics;
using FENDANIA.Models.Shared.Models;

namespace FENDANIA.Models.Shared;

public static class DownloadRepository
{
    #region - Process DownloadSearch & Versions (Static) -

    /// <summary>
    /// Returns the display version left after the last step, which may be null. The client's Url is
    /// changed in place, so callers read the resolved link from onlineFile afterwards. lcid and
    /// platform are used only to expand variables in search strings and URL formats.
    /// </summary>
    public static async Task<string> ProcessDownloadSearch(OnlineFileClient onlineFile, ICollection<SWDownloadSearch> downloadSearches, short lcid,
        InstallPlatformType platform, Action<string> debugAction, CancellationToken ct)
    {
        string displayVersion = null;
        if (!GenericExtensions.IsEmpty(downloadSearches))
            debugAction($"Processing {downloadSearches.Count} DownloadSearches");

        int no = 0;
        // Set when a versioned URL format has built the next URL from a found version. The next
        // step that searches a page then clears displayVersion, so the version is found again from
        // the new page instead of carrying over.
        bool isSecondPass = false;
        foreach (SWDownloadSearch item in downloadSearches)
        {
            ct.ThrowIfCancellationRequested();
            string linesFlattened = null;
            bool isDirectDownload = true;
            debugAction($"Processing DownloadSearch {++no} of {downloadSearches.Count}: {onlineFile.Url}");
            
            #region - Get Url, LinesFlattened & isDirectDownload -

            Uri pageUri = null;
            string pageContent = null;
            try
            {
                // The last flag is true only for the final step and is handed to
                // PrepareDownloadFileAsync unchanged.
                DownloadFileResult result = await GetProcessDownloadFileResult(onlineFile, (no == downloadSearches.Count), debugAction, ct);


                // Prefers the redirect target, so relative links found later resolve against the
                // page that was actually served.
                pageUri = result.RedirectedUri ?? new Uri(result.UrlResult);
                linesFlattened = result.LinesFlattened ?? string.Empty;
                pageContent = linesFlattened;
                isDirectDownload = result.IsDirectDownload;
                // Only text responses are searched for a link; a direct file download keeps the
                // current URL for the following regions.
                if (!isDirectDownload && item.HasSearch)
                {
                    if (isSecondPass)
                    {
                        isSecondPass = false;
                        displayVersion = null;
                    }
                    var url = GetPageUrl(pageUri.AbsoluteUri, item.SearchAfter?.ExpandVariables((int)lcid, platform), item.SearchString?.ExpandVariables((int)lcid, platform) ?? string.Empty,
                    item.SearchIndex, item.HrefIndex, linesFlattened, result.IsJson).ExpandVariables((int)lcid, platform);
                    onlineFile.Url = new Uri(url);
                }


            }
            catch (Exception ex)
            {
                // HTTP failures at any depth of inner exceptions are logged and the step goes on
                // with pageUri set to the current URL, no text and isDirectDownload still true.
                // Any other exception, including cancellation, is rethrown.
                var wex = ExceptionExtension.GetMostInnerException(ex) as HttpRequestException;
                if (wex != null)
                {
                    pageUri ??= onlineFile.Url;

                    debugAction($"Error GetDownloadFileResult: {wex.StatusCode} - {wex.Message}");
                }
                else
                {
                    throw;
                }
            }
            #endregion

            #region - Get DownloadSearch Version Result -
            if (item.HasVersionSearch)
            {
                // Because isDirectDownload keeps its initial true after a logged HTTP error, a
                // version search after a failed fetch also ends here with
                // ArgumentOutOfRangeException.
                if (isDirectDownload)
                    throw new ArgumentOutOfRangeException(nameof(onlineFile.Url), onlineFile.Url, $"Url content does not contain text.");

                linesFlattened ??= string.Empty;
                List<string> versionsFound = GetPageVersion(pageUri, item.VersionSearchString, item.VersionSearchIndex, linesFlattened);
                // When the URL format embeds the version, the candidates are tried in
                // GetPageVersion's descending order until one builds a URL whose remote file
                // exists. If none does, the highest is used. For example, with "2.1" and "2.0"
                // found and only the 2.0 file present, displayVersion becomes "2.0".
                if (versionsFound.Count > 0 && item.HasUrlFormat && item.UrlFormatHasVersion)
                {
                    displayVersion = null;
                    foreach (string s in versionsFound)
                    {
                        ct.ThrowIfCancellationRequested();
                        string result = await TestUrlByVersion(lcid, platform, item, s);
                        if (result != null)
                        {
                            displayVersion = result;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(displayVersion))
                    {
                        displayVersion = versionsFound.First();
                    }

                }
                else
                {
                    // GetPageVersion throws when it finds nothing for a non-null search, so the
                    // fallback to the previous version applies only when VersionSearchString is
                    // null.
                    string versionFound = versionsFound.FirstOrDefault() ?? displayVersion;
                    displayVersion = versionFound;
                }
                versionsFound = null;
            }

            #endregion

            #region - Get DownloadSearch UrlFormat -

            if (item.HasUrlFormat)
            {
                // Captured before the URL is rewritten below, so it holds the cleaned redirect
                // target of the last fetch.
                string actualUrlString = onlineFile.RedirectedToUri?.AbsoluteUri.GetCleanUrl();
                // An absolute format replaces the URL outright, with the version put in, or an
                // empty string if none is known yet.
                if (item.VersionUrlFormat.StartsWithX("http"))
                {
                    if (!string.IsNullOrEmpty(displayVersion) && item.UrlFormatHasVersion)
                        isSecondPass = true;
                    onlineFile.Url = new Uri(SWInstallerExtensions.ReplaceVersionVariable(item.VersionUrlFormat, displayVersion ?? string.Empty).ExpandVariables((int)lcid, platform));
                }
                // Runs after the absolute branch, so a format can hold both; %URL% is filled from
                // whatever Url holds at this point.
                if (item.VersionUrlFormat.Contains("%URL%"))
                {
                    onlineFile.Url = new Uri(SWInstallerExtensions.GetUrlFromFormat(item.VersionUrlFormat, onlineFile.Url.AbsoluteUri).ExpandVariables((int)lcid, platform));
                }
                // With no version found yet, the version is read from the redirect target, the new
                // URL, the page URL and then the page text, in that order; null entries are passed
                // through as they are.
                if (item.UrlFormatHasVersion && string.IsNullOrEmpty(displayVersion))
                {
                    string versionFormat = item.VersionUrlFormat;
                    var searchList = new List<string>() { actualUrlString,
                        onlineFile.Url.AbsoluteUri.GetCleanUrl(), };
                    searchList.Add(pageUri?.AbsoluteUri.GetCleanUrl());
                    searchList.Add(pageContent);

                    displayVersion = SWInstallerExtensions.GetUrlVersion(versionFormat, searchList, debugAction);
                }
            }

            #endregion

            ct.ThrowIfCancellationRequested();
            // Cleared so the next step cannot reuse this step's page location or text.
            pageUri = null;
            pageContent = null;
        }
        debugAction($"Processing DownloadSearch completed: {onlineFile.Url} DisplayVersion={displayVersion}");
        return displayVersion;

    }

    /// <summary>
    /// Returns the version whose formatted URL points to an existing remote file. It tries the
    /// string as given first, then its parsed form with the patch part shown. It returns null when
    /// there is no URL format or neither URL exists.
    /// </summary>
    private static async Task<string> TestUrlByVersion(short lcid, InstallPlatformType platform, SWDownloadSearch item, string version)
    {
        if (!item.HasUrlFormat)
            return null;
        if ((await SWInstallerExtensions.ReplaceVersionVariable(item.VersionUrlFormat, version).ExpandVariables((int)lcid, platform).RemoteFileExistsAsync()))
        {
            return version;
        }
        string vResult = version.ToVersion().ToStringX(hidePatch: false);
        return ((await SWInstallerExtensions.ReplaceVersionVariable(item.VersionUrlFormat, vResult).ExpandVariables((int)lcid, platform).RemoteFileExistsAsync()))
            ? vResult : null;
    }

    /// <summary>
    /// Prepares the request, then requires status 200 or 206; anything else throws a plain
    /// Exception. Direct downloads yield a file name and no text. Pages yield their body, read
    /// while ignoring HTTP errors, and no file name.
    /// </summary>
    public static async Task<DownloadFileResult> GetProcessDownloadFileResult(OnlineFileClient onlineFile, bool isLast, Action<string> debugAction, CancellationToken ct)
    {

        await onlineFile.PrepareDownloadFileAsync(ct, isLast);
        ct.ThrowIfCancellationRequested();


        if (onlineFile.StatusCode != HttpStatusCode.OK && onlineFile.StatusCode != HttpStatusCode.PartialContent)
            throw new Exception($"Could not get response for download: {onlineFile.Url}");

        string pageUrl = onlineFile.Url.AbsoluteUri;
        Uri redirectedUri = null;
        if (onlineFile.RedirectedToUri != null)
            redirectedUri = onlineFile.RedirectedToUri;

        debugAction($"Processing DownloadSearch: Got response.");
        string linesFlattened = null;
        string fileName = null;
        bool isDirectDownload = onlineFile.IsDirectDownload;
        bool isJson = onlineFile.IsJson;
        if (onlineFile.IsDirectDownload)
        {
            // The file name falls back from the client's reported name to the redirect URL and
            // then to the requested URL, stopping at the first non-empty result.
            fileName = SWInstallerExtensions.GetDownloadInstallerFileName(onlineFile.FileName);
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = redirectedUri != null ? SWInstallerExtensions.GetDownloadInstallerFileName(redirectedUri.AbsoluteUri) : null;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = SWInstallerExtensions.GetDownloadInstallerFileName(pageUrl);
            }

        }
        else
        {
            linesFlattened = await onlineFile.GetContentString(ignoreHttpError: true, ct: ct);
        }

        var resultQQ = new DownloadFileResult(redirectedUri, pageUrl, linesFlattened, fileName, isJson, isDirectDownload);

        return resultQQ;
    }

    #endregion

    #region - Get Page Url & Versions-

    /// <summary>
    /// Finds a link near a search match in content and returns it as an absolute URL resolved
    /// against url. A hrefIndex of 0 or more reads forward from the end of the match, skipping that
    /// many "href" occurrences; 0 reads the text right after the match. A negative value reads
    /// backward, moving to earlier "href" occurrences once per step.
    /// </summary>
    public static string GetPageUrl(string url, string searchAfter, string searchString, int searchIndex, int hrefIndex, string content, bool isJson)
    {
        int startPos = 0;
        #region - SearchAfter -

        if (!string.IsNullOrWhiteSpace(searchAfter))
        {
            startPos = content.IndexOf(searchAfter, StringComparison.InvariantCulture);
            if (startPos == -1)
            {
                throw new Exception($@"Could not find SearchAfter={searchAfter}.");
            }
            // Everything up to and including the first SearchAfter is dropped, so the search below
            // only sees later text; a missing marker throws.
            content = content.Substring(startPos + searchAfter.Length);
        }

        #endregion

        searchString ??= string.Empty;

        // searchString is passed by reference because a regex search replaces it with the matched
        // text, whose length is needed to step past the match.
        int searchPos = GetContentPos(url, content, ref searchString, searchIndex);

        string hrefUrlFinal;
        string urlString = null;
        string line;

        if (hrefIndex >= 0)
        {
            line = content[(searchPos + searchString.Length)..].Trim();

            for (int i = 0; i < hrefIndex; i++)
            {
                line = line.GetAfterString("href");
            }


        }
        else
        {
            // Backward mode starts from the text ending at the end of the match.
            line = content[..(searchPos + searchString.Length)].Trim();

            // Runs -hrefIndex times, and each step finds the last "href" in what remains. The
            // final step keeps the text from that position in content onward, while earlier steps
            // keep only the text before it.
            for (int i = hrefIndex; i < 0; i++)
            {
                var posHref = line.LastIndexOf("href", StringComparison.InvariantCultureIgnoreCase);
                if (posHref != -1)
                {
                    var linePart = i == -1 ? content.Substring(posHref) : line.Substring(0, posHref);
                    // For a single backward step whose remaining text is longer than 256
                    // characters, a bare "http" URL that is valid and comes before any "href" in
                    // the line is taken directly, ending the loop.
                    if(i == hrefIndex && i == -1 && linePart.Length > 256)
                    {
                        posHref = line.LastIndexOf("http");
                        if(posHref != -1)
                        {
                            var url2 = line.Substring(posHref);
                            int pos = line.IndexOf("href");
                            if(pos > posHref || pos == -1)
                            {
                                if(url2.IsValidUrl())
                                {
                                    urlString = url2;
                                    break;
                                }
                            }
                            
                        }
                    }
                    line = linePart;

                }
            }
        }



        // Chosen before cleaning. Lines starting with url= or content=, and JSON responses, read a
        // "url" value; everything else reads "href".
        string attribute = line.StartsWith("url=") || line.StartsWith("content=") || isJson ? "url" : "href";
        line = line.GetCleanUrl();
        // If the cleaned line starts with a bare URL, it is cut at the first quote or '<' after
        // its first character. The piece is accepted only if it is a well-formed relative or
        // absolute URI to match its start.
        if (line.StartsWithX("/") || line.StartsWithX("http") || line.StartsWithX("ftp"))
        {
            var posHref = line.IndexOfAny(new char[] { '\"', '\'', '<' }, 1);
            if(posHref != -1)
            {
                var str = line.Substring(0, posHref).GetCleanUrl();
                if(line.StartsWithX("/"))
                {
                    if (Uri.IsWellFormedUriString(str, UriKind.Relative))
                        urlString = str;
                }
                else
                {
                    if (Uri.IsWellFormedUriString(str, UriKind.Absolute))
                        urlString = str;
                }
            }
            
        }
        // Falls back to reading the attribute value; an empty result throws and shows the line.
        if (string.IsNullOrEmpty(urlString))
            urlString = line.GetAttributeValue(attribute);
        if (string.IsNullOrWhiteSpace(urlString))
            throw new Exception($"Could not find href in line: {line}");

        url = url.GetCleanUrl();
        var uri = new Uri(url);
        urlString = urlString.GetCleanUrl();
        if(urlString.StartsWithX("//"))
        {
            urlString = uri.Scheme + ":" + urlString;
        }
        var uriHref = new Uri(urlString, UriKind.RelativeOrAbsolute);
        if (uriHref.IsAbsoluteUri)
        {
            hrefUrlFinal = urlString;
        }
        else
        {

            var uri2 = new Uri(url);
            // Root-relative links resolve against the page's host. Other relative links are joined
            // to the page's parent URI with exactly one slash between them.
            if (urlString.StartsWith("/"))
                uri2 = new Uri(uri2.GetHostUri(), uriHref);
            else
                uri2 = new Uri(uri2.GetParentUri().ToString().Trim('/') + "/" + uriHref.ToString().TrimStart('/'));
            hrefUrlFinal = uri2.ToString().GetCleanUrl();


        }


        return hrefUrlFinal;
    }


    /// <summary>
    /// Returns the start index of the (searchIndex+1)-th match, for example the third occurrence
    /// for searchIndex 2. Each search starts one character after the previous hit, so overlapping
    /// matches are counted. Literal forward searches ignore case, while searchIndex -1 takes the
    /// last literal occurrence using the default comparison of LastIndexOf. No match throws
    /// ProcessUrlException.
    /// </summary>
    public static int GetContentPos(string url, string content, ref string searchString, int searchIndex)
    {
        int searchPos = -1;

        if (RegExExtensions.IsRegExValue(searchString))
        {
            // For a regex value, searchString becomes the unwrapped pattern and then the text of
            // the last match. With searchIndex -1 the loop does not run, so -1 is returned with
            // the pattern left in searchString.
            searchString = RegExExtensions.GetRegExValue(searchString);


            Regex regexQ = new Regex(searchString);

            for (int i = 0; i < searchIndex + 1; i++)
            {
                Match matchQ = regexQ.Match(content, searchPos + 1);
                if (!matchQ.Success)
                {
                    throw new ProcessUrlException($"{nameof(GetContentPos)}: Could not find RegEx SearchString={searchString} SearchIndex={searchIndex}.", url, content, content.GetStringContent());
                }
                searchPos = matchQ.Index;
                if (searchPos == -1)
                {
                    throw new ProcessUrlException($"{nameof(GetContentPos)}GetContentMatch: Could not find RegEx SearchString={searchString} SearchIndex={searchIndex}.", url, content, content.GetStringContent());
                }

                searchString = matchQ.Value;
            }

        }
        else if (searchIndex == -1)
        {
            searchPos = content.LastIndexOf(searchString);
            if (searchPos == -1)
            {
                throw new ProcessUrlException($"{nameof(GetContentPos)}GetContentMatch: Could not find SearchString={searchString} SearchIndex={searchIndex}.", url, content, content.GetStringContent());
            }
        }
        else
        {
            for (int i = 0; i < searchIndex + 1; i++)
            {
                searchPos = content.IndexOf(searchString, searchPos + 1, StringComparison.InvariantCultureIgnoreCase);
                if (searchPos == -1)
                {
                    throw new ProcessUrlException($"{nameof(GetContentPos)}GetContentMatch: Could not find SearchString={searchString} SearchIndex={searchIndex}.", url, content, content.GetStringContent());
                }
            }
        }

        return searchPos;
    }

    #region - Get Version -

    /// <summary>
    /// Returns the versions found in pageHtml, sorted highest first. A null search returns an empty
    /// list. searchIndex -1 collects a version after every match, 0 or more reads one match, and
    /// any other negative value ends up with nothing and throws. An empty result also throws.
    /// </summary>
    private static List<string> GetPageVersion(Uri uri, string versionSearch, int searchIndex, string pageHtml)
    {

        if (versionSearch == null)
            return new List<string>(0);

        string url = uri.AbsoluteUri;

        var searchPos = -1;
        var versionsFound = new List<string>();
        string searchLine;

        bool isVerRegEx = RegExExtensions.IsRegExValue(versionSearch);
        if (isVerRegEx)
            versionSearch = RegExExtensions.GetRegExValue(versionSearch);

        if (searchIndex == -1)
        {
            do
            {
                if (isVerRegEx)
                {
                    // versionSearch is replaced by each match's text, so from the second pass on
                    // the regex is built from the previous match's text rather than from the
                    // original pattern.
                    Regex regexQ = new Regex(versionSearch);
                    Match matchQ = regexQ.Match(pageHtml, searchPos + 1);
                    if (matchQ.Success)
                    {
                        searchPos = matchQ.Index;
                        versionSearch = matchQ.Value;
                    }
                    else
                        searchPos = -1;
                }
                else
                    searchPos = pageHtml.IndexOf(versionSearch, searchPos + 1, StringComparison.InvariantCultureIgnoreCase);
                if (searchPos != -1)
                {
                    // Moves past the match so the version is read from the text that follows it.
                    searchPos += versionSearch.Length;

                    searchLine = pageHtml.Substring(searchPos).Trim();

                    string htmlVersion;
                    htmlVersion = searchLine.GetVersionFromHtml();
                    if (!string.IsNullOrWhiteSpace(htmlVersion))
                        versionsFound.Add(htmlVersion);
                }
                else
                {
                    break;
                }
            } while (searchPos != -1);


        }
        else if (searchIndex >= 0)
        {
            searchLine = string.Empty;
            if (isVerRegEx)
            {
                Regex regexQ = new Regex(versionSearch);
                // A regex search here uses only the first match, whatever searchIndex is, and
                // reads the version from the matched text itself.
                Match matchQ = regexQ.Match(pageHtml, searchPos + 1);
                if (matchQ.Success)
                {
                    searchPos = matchQ.Index;
                    versionSearch = matchQ.Value;
                    searchLine = versionSearch;
                }


            }
            else
            {
                searchPos = GetContentPos(url, pageHtml, ref versionSearch, searchIndex);

                searchLine = pageHtml.Substring(searchPos + versionSearch.Length).Trim();
            }

            var htmlVersion = searchLine.GetVersionFromHtml();
            // If the text after the match holds no version, it tries the match text instead, or
            // the text from the match position on when the search string is empty. It throws if
            // that also fails.
            if (htmlVersion == null)
            {
                if (string.IsNullOrEmpty(versionSearch))
                {
                    searchLine = pageHtml.Substring(searchPos).Trim();
                }
                else
                {
                    searchLine = versionSearch;
                }
                htmlVersion = searchLine.GetVersionFromHtml();
            }

            if (htmlVersion != null)
                versionsFound.Add(htmlVersion);
            else
            {
                throw new NullReferenceException("htmlVersion is null.");
            }

        }

        if (versionsFound.Count > 1)
            versionsFound = versionsFound.OrderByDescending(x => x.ToVersion().GetFullVersion()).ToList();
        if (versionsFound.Count == 0)
        {
            throw new ArgumentException($"Could not find versionSearch: {versionSearch} searchIndex: {searchIndex}");
        }
        return versionsFound;
    }

    #endregion

    #endregion
}
