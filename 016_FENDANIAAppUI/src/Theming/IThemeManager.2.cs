using System.Collections.Generic;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Theming;

public interface IThemeManager : IDisposable
{
    IReadOnlyList<BuiltInTheme> BuiltInThemes { get; }

    ThemeSelection Current { get; }

    void Apply(ThemeSelection selection);
}
