/*
 * Loads a WPF resource dictionary from a relative source string.
 */
using System.Windows;

namespace FENDANIA.App.UI.Theming;

internal interface IThemeResourceLoader
{
    ResourceDictionary Load(string relativeSource);
}
