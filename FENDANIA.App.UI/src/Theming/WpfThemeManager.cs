/*
 * Applies built-in themes to WPF application resources. Apply finds the running Application, and
 * ApplyTo moves the call onto its dispatcher. ApplyCore then picks the catalog entry, resolves
 * System mode through the color-mode provider, loads and validates the palette plus the shared
 * semantic dictionary, and puts the result into a slot dictionary. The first apply builds the
 * merged stack in the order foundation, slot, structural styles; later applies only swap the
 * slot's content. While the selection uses System mode, OS color changes re-run ApplyCore on the
 * remembered dispatcher.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Theming;

public sealed class WpfThemeManager : IThemeManager, IDisposable
{
    private const string ResourceAssembly = "QuickInstaller";

    /// <summary>
    /// Each entry pairs a theme with its light and dark dictionary paths; the first entry is the
    /// fallback FindTheme returns for unknown ids, so order matters.
    /// </summary>
    private static readonly BuiltInThemeRegistration[] ThemeCatalog =
    [
        new(
            new BuiltInTheme("quick-installer", "QuickInstaller Violet"),
            "Themes/BuiltIn/QuickInstaller.Light.xaml",
            "Themes/BuiltIn/QuickInstaller.Dark.xaml"),
        new(
            new BuiltInTheme("graphite", "Graphite"),
            "Themes/BuiltIn/Graphite.Light.xaml",
            "Themes/BuiltIn/Graphite.Dark.xaml"),
    ];

    /// <summary>
    /// Merged once, ahead of the theme slot; in WPF, later merged dictionaries take precedence on
    /// duplicate keys, so this is the lowest-priority layer.
    /// </summary>
    private static readonly string[] FoundationResources =
    [
        "Themes/Foundation/Vendor.xaml",
        "Themes/Foundation/Primitives.xaml",
        "Themes/Foundation/Converters.xaml",
    ];

    /// <summary>
    /// Merged once, after the theme slot, so these styles sit above theme resources in lookup order
    /// and are never reloaded on a theme switch.
    /// </summary>
    private static readonly string[] StructuralResources =
    [
        "Themes/Styles/Controls.xaml",
        "Themes/Styles/Buttons.xaml",
        "Themes/Styles/TextBoxes.xaml",
        "Themes/Styles/CommonControls.xaml",
        "Themes/Styles/Settings.xaml",
        "Themes/Styles/Toolbar.xaml",
        "Themes/Styles/Navigation.xaml",
        "Themes/Styles/AppsDataGrid.xaml",
        "Themes/Styles/SoftwareCategory.xaml",
        "Themes/Styles/MultiSelectComboBox.xaml",
        "Themes/Shell/NotifyIcon.xaml",
    ];

    private readonly ILogger<WpfThemeManager> _logger;
    private readonly ISystemColorModeProvider _systemColorModeProvider;
    private readonly IThemeResourceLoader _resourceLoader;

    /// <summary>
    /// Remembered from the last successful apply so OnSystemColorModeChanged can re-apply to the
    /// same resources on the same dispatcher.
    /// </summary>
    private ResourceDictionary? _applicationResources;
    private Dispatcher? _dispatcher;
    /// <summary>
    /// Wrapper whose single merged entry holds the active theme; keeping the wrapper's position in
    /// the application stack fixed lets a switch replace just index 0.
    /// </summary>
    private ResourceDictionary? _themeSlot;
    /// <summary>
    /// The resolved Light or Dark mode last applied, compared in ApplyCore so that a System
    /// selection still re-applies after the OS mode changes.
    /// </summary>
    private ThemeColorMode? _effectiveColorMode;
    private bool _initialized;

    /// <summary>
    /// Uses the registry-backed provider and the pack-URI loader; the internal constructor accepts
    /// both as parameters instead.
    /// </summary>
    public WpfThemeManager(ILoggerFactory loggerFactory)
        : this(loggerFactory, new WindowsSystemColorModeProvider(), new PackThemeResourceLoader(ResourceAssembly))
    {
    }

    internal WpfThemeManager(
        ILoggerFactory loggerFactory,
        ISystemColorModeProvider systemColorModeProvider,
        IThemeResourceLoader resourceLoader)
    {
        _logger = loggerFactory.CreateLogger<WpfThemeManager>();
        _systemColorModeProvider = systemColorModeProvider;
        _resourceLoader = resourceLoader;
        // The manager owns the provider: Dispose removes this handler and also disposes the
        // provider.
        _systemColorModeProvider.ColorModeChanged += OnSystemColorModeChanged;
        BuiltInThemes = ThemeCatalog.Select(registration => registration.Theme).ToArray();
    }

    public ThemeSelection Current { get; private set; } = ThemeSelection.Default;

    public IReadOnlyList<BuiltInTheme> BuiltInThemes { get; }

    public void Apply(ThemeSelection selection)
    {
        var application = Application.Current
            ?? throw new InvalidOperationException("A WPF Application is required before applying a theme.");

        ApplyTo(application.Resources, application.Dispatcher, selection);
    }

    internal void ApplyTo(
        ResourceDictionary applicationResources,
        Dispatcher dispatcher,
        ThemeSelection selection)
    {
        // Off the UI thread the call re-enters through Dispatcher.Invoke, so the caller blocks
        // until the apply finishes and any exception comes back to it.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyTo(applicationResources, dispatcher, selection));
            return;
        }

        ApplyCore(applicationResources, dispatcher, selection);
    }

    private void ApplyCore(
        ResourceDictionary applicationResources,
        Dispatcher dispatcher,
        ThemeSelection requestedSelection)
    {
        // FindTheme never returns null, so an unknown id is replaced by the fallback id before
        // comparing and storing, and "GRAPHITE" is stored as "graphite".
        var registration = FindTheme(requestedSelection.ThemeId);
        var effectiveMode = ResolveColorMode(requestedSelection.ColorMode);
        var normalizedSelection = requestedSelection with { ThemeId = registration.Theme.Id };

        // Skips reloading when nothing visible would change; comparing the resolved mode as well
        // lets a System selection refresh after the OS switches between light and dark.
        if (_initialized && Current == normalizedSelection && _effectiveColorMode == effectiveMode)
            return;

        var stopwatch = Stopwatch.StartNew();
        // Loaded and validated before application resources are touched, so a bad theme file
        // throws without altering the stack or the slot.
        var themeDictionary = LoadThemeDictionary(registration, effectiveMode);

        if (!_initialized)
        {
            foreach (var resourcePath in FoundationResources)
                applicationResources.MergedDictionaries.Add(_resourceLoader.Load(resourcePath));

            _themeSlot = new ResourceDictionary();
            _themeSlot.MergedDictionaries.Add(themeDictionary);
            applicationResources.MergedDictionaries.Add(_themeSlot);

            foreach (var resourcePath in StructuralResources)
                applicationResources.MergedDictionaries.Add(_resourceLoader.Load(resourcePath));

            _initialized = true;
        }
        else
        {
            // Throws if the slot has been removed from the application's merged dictionaries,
            // because changing a detached slot would have no visible effect.
            if (_themeSlot is null || !applicationResources.MergedDictionaries.Contains(_themeSlot))
                throw new InvalidOperationException(
                    "The active theme dictionary is no longer part of application resources.");

            // Replacing index 0 instead of re-adding keeps the slot's position, so the structural
            // styles stay above it, and WPF refreshes DynamicResource references.
            _themeSlot.MergedDictionaries[0] = themeDictionary;
        }

        // State changes only after a successful swap, so after a failed apply Current and the
        // cached mode still describe what is shown.
        _effectiveColorMode = effectiveMode;
        Current = normalizedSelection;
        _applicationResources = applicationResources;
        _dispatcher = dispatcher;

        _logger.LogDebug(
            "Applied theme {ThemeId} in {ColorMode} mode in {ElapsedMilliseconds} ms.",
            Current.ThemeId,
            effectiveMode,
            stopwatch.ElapsedMilliseconds);
    }

    private BuiltInThemeRegistration FindTheme(string themeId)
    {
        var theme = ThemeCatalog
            .FirstOrDefault(candidate => string.Equals(
                candidate.Theme.Id,
                themeId,
                StringComparison.OrdinalIgnoreCase));

        if (theme is not null)
            return theme;

        // The logged fallback id is a literal that matches the first catalog entry, the one
        // returned below; keep the two in step when reordering.
        _logger.LogWarning("Unknown theme {ThemeId}; using {FallbackThemeId}.", themeId, "quick-installer");

        return ThemeCatalog[0];
    }

    private ResourceDictionary LoadThemeDictionary(
        BuiltInThemeRegistration registration,
        ThemeColorMode effectiveMode)
    {
        // System has already been resolved here, so Light picks the light file and anything else
        // picks the dark one.
        var source = effectiveMode == ThemeColorMode.Light
            ? registration.LightResource
            : registration.DarkResource;

        var dictionary = _resourceLoader.Load(source);
        // Each palette file must name itself with the catalog id and the exact enum name of the
        // mode, such as "graphite" and "Dark"; a missing key reads as null and fails the check.
        var loadedThemeId = dictionary["QI.Theme.Id"] as string;
        var loadedMode = dictionary["QI.Theme.Mode"] as string;

        if (!string.Equals(loadedThemeId, registration.Theme.Id, StringComparison.Ordinal)
            || !string.Equals(loadedMode, effectiveMode.ToString(), StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Theme resource '{source}' identifies itself as '{loadedThemeId}/{loadedMode}'.");
        }

        ValidateRequiredResources(dictionary, ThemeResourceContract.PaletteKeys, source);

        // The semantic dictionary is shared by every theme, reloaded on each apply, and accepted
        // only when its contract version string is exactly "1".
        var semanticDictionary = _resourceLoader.Load("Themes/BuiltIn/Semantic.xaml");
        if (!string.Equals(
            semanticDictionary["QI.Theme.Contract.Version"] as string,
            "1",
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Theme resource '{source}' does not expose semantic contract version 1.");
        }

        ValidateRequiredResources(
            semanticDictionary,
            ThemeResourceContract.SemanticBrushKeys,
            "Themes/BuiltIn/Semantic.xaml");

        // Palette first, semantic second: the later merged dictionary wins lookup, so semantic
        // entries take precedence on duplicate keys.
        var composed = new ResourceDictionary();
        composed.MergedDictionaries.Add(dictionary);
        composed.MergedDictionaries.Add(semanticDictionary);
        return composed;
    }

    private static void ValidateRequiredResources(
        ResourceDictionary dictionary,
        IReadOnlyList<string> requiredKeys,
        string source)
    {
        // Collects every missing key instead of stopping at the first, so one exception lists them
        // all.
        var missingKeys = requiredKeys.Where(key => !dictionary.Contains(key)).ToArray();

        if (missingKeys.Length > 0)
        {
            throw new InvalidDataException(
                $"Theme resource '{source}' is missing required resources: {string.Join(", ", missingKeys)}.");
        }
    }

    private ThemeColorMode ResolveColorMode(ThemeColorMode requestedMode)
    {
        if (requestedMode is not ThemeColorMode.System)
            return requestedMode;

        return _systemColorModeProvider.EffectiveMode;
    }

    /// <summary>
    /// Ignores changes before the first apply, after the selection pins Light or Dark, or while no
    /// dispatcher is known.
    /// </summary>
    private void OnSystemColorModeChanged(object? sender, EventArgs? e)
    {
        if (!_initialized
            || Current.ColorMode is not ThemeColorMode.System
            || _applicationResources is null
            || _dispatcher is null)
        {
            return;
        }

        var resources = _applicationResources;
        var dispatcher = _dispatcher;

        // BeginInvoke queues the reapply; Current is read when the queued call runs, and ApplyCore
        // returns early if the resolved mode already matches.
        dispatcher.BeginInvoke(() => ApplyCore(resources, dispatcher, Current));
    }

    /// <summary>
    /// Leaves the merged dictionaries in place; it only detaches from the provider and disposes it.
    /// </summary>
    public void Dispose()
    {
        _systemColorModeProvider.ColorModeChanged -= OnSystemColorModeChanged;
        _systemColorModeProvider.Dispose();
    }

    private sealed record BuiltInThemeRegistration(
        BuiltInTheme Theme,
        string LightResource,
        string DarkResource);
}
