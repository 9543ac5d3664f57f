/*
 * Builds the app's startup services once and caches them for every later caller. Stored settings
 * are read first so their logging options configure the shared logger factory before other
 * services log through it. Diagnostic consent and the localization provider are built after that.
 * Language JSON embedded in the entry assembly is copied to a per-version folder under user local
 * storage and used as the language folder. When none is embedded, the relative "Languages" folder
 * is used instead.
 */
using System.Globalization;
using ZalnoRia.Core.WPF.Localization;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI;

public sealed record StartupDependencies(
    Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory,
    SettingsStorageService SettingsStorage,
    JsonLanguageProvider LanguageProvider,
    DiagnosticConsentCoordinator DiagnosticConsent);

public static class StartupBootstrap
{
    private static readonly object SyncRoot = new();
    private static StartupDependencies? _dependencies;

    /// <summary>
    /// The lock and null check make this idempotent: repeated or concurrent callers all receive the
    /// first instance, and settings, logging and localization are set up only once.
    /// </summary>
    public static StartupDependencies Initialize()
    {
        lock (SyncRoot)
        {
            if (_dependencies is not null)
            {
                return _dependencies;
            }

            var settingsStorage = new SettingsStorageService(LogHelper.LoggerFactory);
            // When a key is absent, the defaults apply: logging stays enabled, is not verbose and
            // uses no custom location.
            LogHelper.ApplySettings(
                settingsStorage.GetUserSetting<bool>("LogDisabled", false),
                settingsStorage.GetUserSetting<bool>("LogIsVerbose", false),
                settingsStorage.GetUserSetting<string?>("LogLocation", null));

            var loggerFactory = LogHelper.LoggerFactory;
            // The factory is read again after ApplySettings and handed to storage, so storage logs
            // through the same factory every later service receives.
            settingsStorage.UseLoggerFactory(loggerFactory);

            var diagnosticConsent = new DiagnosticConsentCoordinator(
                settingsStorage,
                locale: () => CultureInfo.CurrentUICulture.Name,
                appVersion: () => AppVariables.AppVersion);

            var languageProvider = new JsonLanguageProvider
            {
                LanguageFolder = MaterializeEmbeddedLanguages() ?? "Languages",
                UserLanguageFolder = GetUserLanguageFolder()
            };
            var storedLanguage = settingsStorage.GetUserSetting<string?>("UILanguage", null);
            // storedLanguage is null when no language was saved, leaving ResolveInitialCulture to
            // choose.
            languageProvider.CurrentCulture = languageProvider.ResolveInitialCulture(storedLanguage);
            // Loc is initialized only after CurrentCulture is set, so it starts with the resolved
            // culture.
            Loc.Init(languageProvider);

            _dependencies = new StartupDependencies(loggerFactory, settingsStorage, languageProvider, diagnosticConsent);
            return _dependencies;
        }
    }

    /// <summary>
    /// Writes the per-assembly embedded language resources to a versioned user-local folder.
    /// Returns null when no embedded resources are present, preserving the file-folder fallback.
    /// </summary>
    private static string? MaterializeEmbeddedLanguages()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        if (assembly is null)
        {
            return null;
        }

        const string prefix = "QuickInstaller.Languages.";
        var resources = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (resources.Length == 0)
        {
            return null;
        }

        var folder = GetBundledLanguageFolder();
        System.IO.Directory.CreateDirectory(folder);
        foreach (var resource in resources)
        {
            // The prefix is matched ordinally and the extension case-insensitively. For example,
            // "QuickInstaller.Languages.fr.json" becomes "fr.json".
            var fileName = resource[prefix.Length..];
            var destination = System.IO.Path.Combine(folder, fileName);
            using var source = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException("Embedded language resource is unavailable: " + resource);
            // FileMode.Create overwrites existing copies, so bundled files are refreshed on each
            // first initialization.
            using var output = new System.IO.FileStream(destination, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.Read);
            source.CopyTo(output);
            // The flush completes the file on disk before the provider reads from this folder.
            output.Flush(flushToDisk: true);
        }

        return folder;
    }

    internal static string GetUserLanguageFolder()
    {
        return System.IO.Path.Combine(AppVariables.AppUserLocalStorageFolder, "Languages");
    }

    /// <summary>
    /// Including AppVersion in the path keeps bundled files of different app versions from mixing.
    /// </summary>
    internal static string GetBundledLanguageFolder()
    {
        return System.IO.Path.Combine(
            AppVariables.AppUserLocalStorageFolder,
            "BundledLanguages",
            AppVariables.AppVersion);
    }
}
