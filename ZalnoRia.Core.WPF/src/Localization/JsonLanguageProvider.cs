using System.Globalization;
using System.Text.Json;

namespace ZalnoRia.Core.WPF.Localization;

/// <summary>
/// Reads the program's texts from "&lt;culture&gt;.json" files (one object of key → text) in the
/// user's language folder, then the bundled one. A key missing in the current culture's file is
/// taken from its neutral language's file, then from English ("en.json").
/// </summary>
public sealed class JsonLanguageProvider
{
    private const string FallbackCulture = "en";
    private CultureInfo _currentCulture = CultureInfo.GetCultureInfo(FallbackCulture);
    private IReadOnlyList<Dictionary<string, string>> _texts = [];

    public string LanguageFolder { get; set; } = "Languages";

    public string? UserLanguageFolder { get; set; }

    /// <summary>Setting it loads that culture's texts and raises <see cref="Loc.LanguageChanged"/>.</summary>
    public CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            _currentCulture = value;
            _texts = new[] { value.Name, value.Parent.Name, FallbackCulture }
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(name => new[] { UserLanguageFolder, LanguageFolder }.Select(folder => Read(folder, name)))
                .OfType<Dictionary<string, string>>()
                .ToList();
            CultureChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal event EventHandler? CultureChanged;

    /// <summary>
    /// The stored language when it names a culture with a language file (its own or its neutral
    /// language's), else the Windows display language likewise, else English.
    /// </summary>
    public CultureInfo ResolveInitialCulture(string? storedLanguage)
    {
        var candidates = new List<CultureInfo>();
        if (!string.IsNullOrWhiteSpace(storedLanguage))
        {
            try
            {
                candidates.Add(CultureInfo.GetCultureInfo(storedLanguage));
            }
            catch (CultureNotFoundException)
            {
                // an unknown stored name is passed over
            }
        }

        candidates.Add(CultureInfo.CurrentUICulture);
        return candidates.FirstOrDefault(culture => culture.Name.Length > 0 && (HasFile(culture.Name) || HasFile(culture.Parent.Name)))
            ?? CultureInfo.GetCultureInfo(FallbackCulture);
    }

    internal string? Get(string key)
    {
        foreach (var texts in _texts)
        {
            if (texts.TryGetValue(key, out var text))
                return text;
        }

        return null;
    }

    private bool HasFile(string cultureName)
        => new[] { UserLanguageFolder, LanguageFolder }.Any(folder => folder != null && File.Exists(Path.Combine(folder, cultureName + ".json")));

    private static Dictionary<string, string>? Read(string? folder, string cultureName)
    {
        var file = folder is null ? null : Path.Combine(folder, cultureName + ".json");
        return file != null && File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
            : null;
    }
}
