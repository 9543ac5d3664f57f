using System;
using FENDANIA.App.UI.Messaging;

namespace FENDANIA.App.UI;

/// <summary>
/// ISingleInstanceIpc over the hidden message window "QIMessageWindow", which a second copy finds
/// and sends WM_COPYDATA text (its arguments) or ACTIVATE_APP to.
/// </summary>
public sealed class MessageWindowSingleInstanceIpc : ISingleInstanceIpc
{
    private readonly MessageNativeWindow _messageWindow = new(MessageWindowConstants.MESSAGE_WINDOW_CAPTION);

    public MessageWindowSingleInstanceIpc()
    {
        _messageWindow.ActivateApp = () => MessageReceived?.Invoke("ACTIVATE");
        _messageWindow.TextReceived = text => MessageReceived?.Invoke(text);
    }

    public event Func<string, bool>? MessageReceived;

    /// <summary>
    /// Creates the message window; it must be called on the UI thread, whose message loop
    /// delivers the window's messages.
    /// </summary>
    public void StartServer() => _messageWindow.IsEnabled = true;

    public void StopServer() => _messageWindow.IsEnabled = false;

    public void Dispose() => StopServer();
}
