/*
 * Contract for applying a theme selection, reading the current one and listing built-in themes by
 * id and display name.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Theming;

public sealed record BuiltInTheme(string Id, string DisplayName);

public interface IThemeManager : IDisposable
{
    ThemeSelection Current { get; }

    IReadOnlyList<BuiltInTheme> BuiltInThemes { get; }

    void Apply(ThemeSelection selection);
}
