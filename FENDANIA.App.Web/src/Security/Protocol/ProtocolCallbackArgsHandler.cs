/*
 * Recognises a custom-scheme callback among process arguments and forwards it to an already
 * running instance over a named pipe. HandleAsync takes the first matching argument and checks
 * that it is an absolute URI. It then passes it to ProtocolCallbackBroker, and each send failure
 * comes back as a status with its exception.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.Web.Security.Protocol
{
    /// <summary>
    /// Exception is set only when a send failure was caught; the other statuses leave it null.
    /// </summary>
    public readonly record struct ProtocolCallbackHandlingResult(
        ProtocolCallbackHandlingStatus Status,
        Exception? Exception = null
    )
    {
    }

    public static class ProtocolCallbackArgsHandler
    {
        public static async Task<ProtocolCallbackHandlingResult> HandleAsync(
            string[] args,
            string pipeName,
            CancellationToken ct)
        {
            // Only the first argument with the scheme prefix is used; the prefix match ignores
            // case.
            var urlArg = args.FirstOrDefault(x => x.StartsWith("qi-desktop://", StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault returned null because no argument carried the prefix.
            if (string.IsNullOrWhiteSpace(urlArg))
            {
                return new(ProtocolCallbackHandlingStatus.NotProtocolCallback);
            }

            // A relative or unparsable argument is rejected here so nothing malformed is sent over
            // the pipe.
            if (!Uri.TryCreate(urlArg, UriKind.Absolute, out var uri))
            {
                return new(ProtocolCallbackHandlingStatus.InvalidCallback);
            }

            try
            {
                await ProtocolCallbackBroker.SendCallbackToRunningInstanceAsync(pipeName, uri, ct);
                return new(ProtocolCallbackHandlingStatus.Forwarded);
            }
            catch (TimeoutException ex)
            {
                return new(ProtocolCallbackHandlingStatus.ReceiverUnavailable, ex);
            }
            catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct lands here; an OperationCanceledException
                // from anything else falls through to Failed.
                return new(ProtocolCallbackHandlingStatus.Cancelled, ex);
            }
            catch (Exception ex)
            {
                return new(ProtocolCallbackHandlingStatus.Failed, ex);
            }
        }
    }
}
