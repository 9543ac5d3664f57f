/*
 * Flag set of update selections combined with bitwise OR; for example, Installed | Portable is 1 +
 * 2 = 3, and None is 0.
 */
using System;

namespace FENDANIA.App.UI.Services;

[Flags]
public enum ScheduledUpdateSelection
{
    None = 0,
    Installed = 1 << 0,
    Portable = 1 << 1,
    AutomaticInstalled = 1 << 2,
    AutomaticPortable = 1 << 3
}
