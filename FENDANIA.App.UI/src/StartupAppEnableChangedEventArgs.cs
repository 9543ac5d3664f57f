/*
 * Immutable event data pairing a count with an enabled flag, both set by the constructor.
 */
using System;

namespace FENDANIA.App.UI;

public class StartupAppEnableChangedEventArgs : EventArgs
{
    public int Count { get; }

    public bool IsEnabled { get; }

    public StartupAppEnableChangedEventArgs(int count, bool isEnabled)
    {
        Count = count;
        IsEnabled = isEnabled;
    }
}
