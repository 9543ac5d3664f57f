/*
 * Disposable source of the effective color mode that raises an event when the mode changes.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Theming;

internal interface ISystemColorModeProvider : IDisposable
{
    ThemeColorMode EffectiveMode { get; }

    event EventHandler ColorModeChanged;
}
