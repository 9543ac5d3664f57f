/*
 * Tests downloader helpers: how response headers merge as a page and its resources report them,
 * which content types count as direct downloads, and HTML whitespace flattening. The last test
 * makes a ranged request with AppHttpClient against a one-shot HttpListener on loopback.
 */
using System.Net;
using FENDANIA.Downloader;
using FENDANIA.Downloader.AppHttpClient;
using FENDANIA.Models.Shared;

namespace QuickInstaller.Tests.Downloader;

[TestClass]
public class DownloaderTests
{
    [TestMethod]
    public void AppendHeaders_KeepsTheDownloadsHeaders()
    {
        var page = new Dictionary<string, string> { ["content-type"] = "text/html", ["content-length"] = "5000" };
        page.AppendHeaders(new() { ["content-type"] = "text/css" }); // stylesheets never count
        page["content-type"].ShouldBe("text/html");
        // A content-length that isn't a plain number doesn't replace the stored one, while a new
        // header such as etag is added.
        page.AppendHeaders(new() { ["content-length"] = "1200 bytes", ["etag"] = "\"a\"" });
        page["content-length"].ShouldBe("5000");
        page["etag"].ShouldBe("\"a\"");

        // Once a direct-download type is seen, its type and length replace the page's. A later
        // HTML response is then ignored entirely, including its last-modified header.
        page.AppendHeaders(new() { ["content-type"] = "application/octet-stream", ["content-length"] = "9000" });
        page.AppendHeaders(new() { ["content-type"] = "text/html", ["last-modified"] = "today" });
        page["content-type"].ShouldBe("application/octet-stream"); // a direct download stays one
        page["content-length"].ShouldBe("9000");
        page.ContainsKey("last-modified").ShouldBeFalse();
    }

    [TestMethod]
    [DataRow("application/octet-stream", true)]
    [DataRow("application/x-msdownload; charset=binary", true)]
    [DataRow("application/x-javascript", false)]
    [DataRow("application/xml", false)]
    [DataRow("font/woff2", false)]
    [DataRow("text/html", false)]
    public void ContentTypes_TellDirectDownloads(string contentType, bool isDownload)
        => contentType.IsDirectDownload().ShouldBe(isDownload);

    [TestMethod]
    public void FlattenHtmlContent_SqueezesSpacesAndLines()
        => "<a>     <b>\n  x  </b>".FlattenHtmlContent("text/html").ShouldNotContain("  ");

    [TestMethod]
    public async Task AppHttpClient_AsksForTheRemainingBytesWithTheVendorsHeaders()
    {
        // Opening a TcpListener on port 0 and stopping it again yields a port number that was free
        // a moment ago, used for the HttpListener prefix.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var body = "0123456789"u8.ToArray();
        // The server side runs on its own task and asserts the request headers. Awaiting served
        // after the client call brings any failed assertion into the test.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Request.UserAgent.ShouldBe("QI-Test");
            context.Request.UrlReferrer?.ToString().ShouldBe("https://vendor.example/");
            context.Request.Headers["Range"].ShouldBe("bytes=4-");
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", "bytes 4-9/10");
            // Writes the body from offset 4, matching the Range start, so the client reads
            // "456789".
            await context.Response.OutputStream.WriteAsync(body.AsMemory(4));
            context.Response.Close();
        });

        var client = new AppHttpClient($"http://127.0.0.1:{port}/setup.exe", "QI-Test", "https://vendor.example/");
        // DownloadRangeRequest(4) asks for everything from byte 4 on, which the server expects as
        // the header bytes=4-.
        using var response = await client.GetDownloadResponseAsync(new DownloadRangeRequest(4), CancellationToken.None);
        await served;

        client.ResponseContext.StatusCode.ShouldBe(HttpStatusCode.PartialContent);
        using var reader = new StreamReader(await response.ReadAsStreamAsync(CancellationToken.None));
        (await reader.ReadToEndAsync()).ShouldBe("456789");
    }
}
