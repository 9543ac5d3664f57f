/*
 * An ISingleInstanceIpc whose members do nothing: it always reports owning the lease and acquiring
 * it, and it starts no server. Sends never reach another process and report TimedOut with the
 * current process id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalnoRia.Core.Windows;

namespace FENDANIA.App.UI;

/// <summary>
/// Design-time implementation of ISingleInstanceIpc that does nothing.
/// </summary>
internal sealed class DesignSingleInstanceIpc : ISingleInstanceIpc, IDisposable
{
    public bool OwnsLease => true;

    public bool TryAcquireLease(TimeSpan timeout) => true;

    /// <summary>
    /// Subscriptions are dropped, so handlers are never called.
    /// </summary>
    public event Func<string, bool>? MessageReceived
    {
        add { }
        remove { }
    }

    public Task<SingleInstanceSendResult> SendAsync(string message, TimeSpan connectionTimeout, TimeSpan acknowledgementTimeout, CancellationToken cancellationToken)
        => Task.FromResult(new SingleInstanceSendResult(SingleInstanceSendStatus.TimedOut, Environment.ProcessId));

    public async Task<SingleInstanceSendResult> SendPreparedAsync(
        string message,
        TimeSpan connectionTimeout,
        TimeSpan acknowledgementTimeout,
        Func<int, CancellationToken, Task> prepareAsync,
        CancellationToken cancellationToken)
    {
        // The prepare callback still runs, with this process's id, before the send result is
        // returned.
        await prepareAsync(Environment.ProcessId, cancellationToken);
        return await SendAsync(message, connectionTimeout, acknowledgementTimeout, cancellationToken);
    }

    public void StartServer()
    {
    }

    public void StopServer()
    {
    }

    public Task WaitForAcknowledgementAsync() => Task.CompletedTask;

    public void Dispose()
    {
    }
}
