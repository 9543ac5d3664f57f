namespace FENDANIA.App.Models;

/// <summary>
/// Stable, string-based ids for the built-in app themes (ADR-19:
/// "Primitiven string-basiert"). Persisted in user settings as
/// <see cref="IUserSettings.ThemeId"/>; the ids themselves stay stable even
/// though their manifest <c>Name</c> may be translated.
/// </summary>
public static class BuiltInThemeIds
{
    /// <summary>The original QuickInstaller look: its own "palette", no
    /// imported color dictionaries, so the bundled default styles and the
    /// hard-coded literals of the views apply unchanged (ADR-19:
    /// "quick-installer" ist das bestehende Paket 1-zu-1, ohne Umfärbung).</summary>
    public const string QuickInstaller = "quick-installer";

    /// <summary>A dark variant using the bundled Graphite color dictionaries
    /// (ADR-19: "graphite" aus ZalnoRia.Core.WPF.Themes.Graphite).</summary>
    public const string Graphite = "graphite";
}
