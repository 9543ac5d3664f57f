/*
 * Public message pairing a view model and id with a callback that receives a Window.
 */
using System;
using System.Windows;

namespace FENDANIA.App.UI.Messaging
{
    public record MainWindowMessage(object AppsViewModel, MainWindowMessageIds MessageId, Action<Window> OpenWindow)
    {
    }
}
