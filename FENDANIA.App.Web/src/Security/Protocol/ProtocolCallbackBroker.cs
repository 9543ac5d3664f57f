/*
 * Lets one process receive a callback URI from another over a local named pipe. StartListening
 * creates a single-instance, inbound-only pipe server. WaitForCallbackAsync then waits for one
 * client, reads bytes until that client closes its end, and parses them as an absolute URI.
 * SendCallbackToRunningInstanceAsync is the client side: it connects, writes the URI as UTF-8 and
 * closes, and that close is what ends the server's read loop. The server is shared state, created
 * once and released by DisposeAsync.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.Web.Security.Protocol
{
    public sealed class ProtocolCallbackBroker : IAsyncDisposable
    {
        private readonly string _pipeName;
        private NamedPipeServerStream? _server;

        public ProtocolCallbackBroker(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void StartListening()
        {
            // The ??= stops repeat calls from creating a second server. This must run before
            // WaitForCallbackAsync, which throws otherwise.
            _server ??= CreateServer(_pipeName);
        }

        public async Task<Uri> WaitForCallbackAsync(TimeSpan timeout, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers both the connection wait and the reads, so a client that
            // connects but never closes still times out.
            cts.CancelAfter(timeout);

            var server = _server ?? throw new InvalidOperationException("The protocol callback listener has not been started.");
            await server.WaitForConnectionAsync(cts.Token);

            using var ms = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await server.ReadAsync(buffer.AsMemory(), cts.Token);
                // Zero means the client has closed its end, and the payload is everything it wrote
                // before that, gathered in ms.
                if (read <= 0) break;
                ms.Write(buffer, 0, read);
            }

            var raw = Encoding.UTF8.GetString(ms.ToArray());
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                throw new InvalidOperationException("Invalid protocol callback payload.");
            }

            return uri;
        }

        public static async Task SendCallbackToRunningInstanceAsync(string pipeName, Uri callbackUri, CancellationToken ct)
        {
            await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // This throws a TimeoutException if no server accepts within 250 ms, so callers can
            // tell that nothing is listening on the pipe.
            await client.ConnectAsync(250, ct);

            var bytes = Encoding.UTF8.GetBytes(callbackUri.ToString());
            await client.WriteAsync(bytes.AsMemory(), ct);
            await client.FlushAsync(ct);
        }

        public async ValueTask DisposeAsync()
        {
            // Exchange takes the server and nulls the field in one step, so only one caller
            // disposes it and later calls do nothing.
            if (Interlocked.Exchange(ref _server, null) is { } server)
            {
                await server.DisposeAsync();
            }
        }

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            var ps = new PipeSecurity();
            var currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser is not null)
            {
                ps.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            }

            // Administrators get read/write, which is narrower than the full control granted to
            // the current user above.
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                ps);
        }
    }
}
