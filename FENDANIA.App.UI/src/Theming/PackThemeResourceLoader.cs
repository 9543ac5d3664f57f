/*
 * Builds each ResourceDictionary from an absolute pack URI that joins the configured assembly name
 * with a component-relative path such as "Themes/Styles/Buttons.xaml".
 */
using System.Windows;

namespace FENDANIA.App.UI.Theming;

internal sealed class PackThemeResourceLoader : IThemeResourceLoader
{
    private readonly string _resourceAssembly;

    public PackThemeResourceLoader(string resourceAssembly) =>
        _resourceAssembly = resourceAssembly;

    public ResourceDictionary Load(string relativeSource) => new()
    {
        Source = new Uri(
            $"pack://application:,,,/{_resourceAssembly};component/{relativeSource}",
            UriKind.Absolute)
    };
}
