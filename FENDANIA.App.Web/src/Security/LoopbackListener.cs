using System.Net;
using System.Text;


namespace FENDANIA.App.Web.Security
{
    public static class LoopbackListener
    {
        /// <summary>
        /// Result of a finished wait: the redirect address paired with the code that arrived on it.
        /// </summary>
        public sealed record LoopbackResult(Uri RedirectUri, string Code);

        /// <summary>
        /// A listener already started on its port, plus the callback address built from that port,
        /// for the caller to send the browser to before waiting.
        /// </summary>
        public sealed record LoopbackPending(HttpListener Listener, Uri RedirectUri);

        public static LoopbackPending Start(int[] ports)
        {
            var listener = new HttpListener();
            int? chosenPort = null;

            foreach (int port in ports)
            {
                try
                {
                    listener.Prefixes.Clear();
                    // HttpListener prefixes must end with a slash, and binding the IP literal
                    // keeps the listener on the loopback interface.
                    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                    listener.Start();
                    chosenPort = port;
                    break;
                }
                catch
                {
                    // port busy -> try next
                    try { listener.Close(); } catch { }
                    // A closed listener can't be started again, so the next port gets a fresh
                    // instance.
                    listener = new HttpListener();
                }
            }

            // Reached when ports is empty or no port could be bound; the unstarted listener is
            // released before throwing.
            if (chosenPort is null)
            {
                try
                {
                    listener.Close();
                }
                catch
                {
                }
                throw new InvalidOperationException("No free loopback port found.");
            }

            // The /callback path here must match the path check in WaitForCodeCoreAsync.
            var redirect = new Uri($"http://127.0.0.1:{chosenPort}/callback");
            return new LoopbackPending(listener, redirect);
        }

        /// <summary>
        /// Binds a port and waits at once, with no state check; the redirect address is only known
        /// from the returned result.
        /// </summary>
        public static Task<LoopbackResult> WaitForCodeAsync(int[] ports, TimeSpan timeout, CancellationToken ct)
        {
            var pending = Start(ports);
            return WaitForCodeAsync(pending.Listener, pending.RedirectUri, timeout, ct);
        }

        /// <summary>
        /// No state check, so the first /callback request with a non-blank code is accepted.
        /// </summary>
        public static Task<LoopbackResult> WaitForCodeAsync(
            HttpListener listener,
            Uri redirectUri,
            TimeSpan timeout,
            CancellationToken ct)
        {
            return WaitForCodeCoreAsync(listener, redirectUri, null, timeout, ct);
        }

        /// <summary>
        /// Requires the request's state to equal expectedState exactly, case included; null is
        /// rejected because null is how the core method marks no check.
        /// </summary>
        public static Task<LoopbackResult> WaitForCodeAsync(
            HttpListener listener,
            Uri redirectUri,
            string expectedState,
            TimeSpan timeout,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(expectedState);
            return WaitForCodeCoreAsync(listener, redirectUri, expectedState, timeout, ct);
        }

        /// <summary>
        /// The deadline is fixed once, so ignored requests use up the same timeout instead of
        /// restarting it; e.g. with 120 s and a stray request at 30 s, the next accept gets about
        /// 90 s. The callback's code is returned only after the success page has been written.
        /// </summary>
        private static async Task<LoopbackResult> WaitForCodeCoreAsync(
            HttpListener listener,
            Uri redirectUri,
            string? expectedState,
            TimeSpan timeout,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(listener);

            Task<HttpListenerContext>? pending = null;
            try
            {
                var deadline = DateTimeOffset.UtcNow + timeout;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    var remaining = deadline - DateTimeOffset.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        throw new SignInNotCompletedException("Login timed out.");
                    }

                    pending = listener.GetContextAsync();
                    // The delay shares ct, so cancellation also wins the race and is rethrown on
                    // the next line as OperationCanceledException rather than reported as a
                    // timeout.
                    Task completed = await Task.WhenAny(pending, Task.Delay(remaining, ct)).ConfigureAwait(false);
                    if (!ReferenceEquals(completed, pending))
                    {
                        ct.ThrowIfCancellationRequested();
                        throw new SignInNotCompletedException("Login timed out.");
                    }

                    HttpListenerContext context;
                    try
                    {
                        // ObjectDisposedException means the listener was closed while accepting,
                        // which is also reported as a timeout.
                        context = await pending.ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        throw new SignInNotCompletedException("Login timed out.", ex);
                    }

                    HttpListenerRequest req = context.Request;
                    HttpListenerResponse res = context.Response;

                    try
                    {
                        // Any other path, such as a browser asking for /favicon.ico, gets a
                        // not-found page (sent with status 200) and the loop keeps listening.
                        if (!string.Equals(req.Url?.AbsolutePath, "/callback", StringComparison.OrdinalIgnoreCase))
                        {
                            await WriteHtmlAsync(res, BuildNotFoundHtml(), ct).ConfigureAwait(false);
                            continue;
                        }

                        string code = req.QueryString["code"];
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            await WriteHtmlAsync(res, BuildErrorHtml("Missing authorization code."), ct).ConfigureAwait(false);
                            continue;
                        }

                        // A state mismatch is answered but not fatal, so a later request with the
                        // right state can still complete the sign-in.
                        if (expectedState is not null
                            && !string.Equals(req.QueryString["state"], expectedState, StringComparison.Ordinal))
                        {
                            await WriteHtmlAsync(res, BuildErrorHtml("Invalid sign-in state."), ct).ConfigureAwait(false);
                            continue;
                        }

                        // The success page is an embedded resource of this assembly; if it is
                        // missing, the exception ends the wait and the listener is shut down.
                        var page = ResourceReader.ReadEmbeddedResourceString("FENDANIA.App.Web.loggedin.html");

                        await WriteHtmlAsync(res, page, ct).ConfigureAwait(false);
                        return new LoopbackResult(redirectUri, code);
                    }
                    finally
                    {
                        // Each response is closed whether or not a page was written; errors from a
                        // stream WriteHtmlAsync already closed are ignored.
                        try { res.OutputStream.Close(); } catch { }
                        try { res.Close(); } catch { }
                    }
                }
            }
            finally
            {
                // Per OAuth2.0 specification, authorization codes can only be used once,
                // so stop listening immediately after receiving a code.
                try { listener.Stop(); } catch { }
                try { listener.Close(); } catch { }
                // Stopping the listener ends an accept still in flight; awaiting it here observes
                // that outcome so its exception isn't left unobserved.
                if (pending is not null)
                {
                    try { await pending.ConfigureAwait(false); } catch { }
                }
            }
        }

        /// <summary>
        /// Every page, errors included, goes out as 200 with its exact UTF-8 byte length set before
        /// the body is written.
        /// </summary>
        private static async Task WriteHtmlAsync(HttpListenerResponse response, string html, CancellationToken ct)
        {
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/html; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(html);
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, ct);
            response.OutputStream.Close();
        }

        private static string BuildNotFoundHtml()
        {
            return """
    <!doctype html><html><head><meta charset="utf-8"><title>Not found</title></head>
    <body><h3>Not found</h3><p>Return to the app.</p></body></html>
""";
        }

        /// <summary>
        /// The message is HTML-encoded before it is placed in the page.
        /// </summary>
        private static string BuildErrorHtml(string message)
        {
            return $"""
<!doctype html><html><head><meta charset="utf-8"><title>Login error</title></head>
<body><h3>Login error</h3><p>{WebUtility.HtmlEncode(message)}</p></body></html>
""";
        }
    }
}
