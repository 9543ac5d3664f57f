using System;

namespace FENDANIA.App.UI;

/// <summary>
/// The running copy's channel for messages from a second copy of the program: "ACTIVATE" asks
/// it to show itself, any other text carries the second copy's arguments. A handler returns
/// whether it accepted the message.
/// </summary>
public interface ISingleInstanceIpc : IDisposable
{
    event Func<string, bool>? MessageReceived;

    /// <summary>
    /// Starts receiving; messages sent before this are not seen.
    /// </summary>
    void StartServer();

    void StopServer();
}

public record SingleInstanceSendResult(SingleInstanceSendStatus Status, int ProcessId);

public enum SingleInstanceSendStatus
{
    TimedOut
}
