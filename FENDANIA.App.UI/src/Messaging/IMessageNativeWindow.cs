/*
 * Declares a contract with two assignable callbacks, one taking no arguments and one taking a
 * string, plus a read-write enabled flag.
 */
using System;

namespace FENDANIA.App.UI.Messaging
{
    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/dataxchg/using-window-messages-to-pass-data
    /// </summary>
    public interface IMessageNativeWindow
    {
        Action ActivateApp { get; set; }
        Action<string> TextReceived { get; set; }
        bool IsEnabled { get; set; }
    }
}
