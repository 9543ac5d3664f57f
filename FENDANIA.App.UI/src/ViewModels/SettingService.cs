/*
 * Keeps the app's settings in two ini files: one beside the executable for app-wide values, and
 * one user file in the local storage folder or, by app setting, the same file. The constructor
 * resolves the user file first, so every other member reads and writes through _iniUser, which is
 * never left null. Consent choices for analytics and diagnostics go under the UserSettings section
 * as six keys each. The installer hands over sharing choices through keys that the TryConsume
 * methods read once and then delete.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using ZalnoRia.Core;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.Windows.IO;
using ZalnoRia.Core.WPF;

using FENDANIA.App.UI.Analytics;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.Models.Shared;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels
{

    public class SettingsStorageService
    {

        private const string UserSettingsSection = "UserSettings";
        private const string AppSettingsSection = "AppSettings";
        private const string DiagnosticConsentOfferedKey = "DiagnosticConsentOffered";

        /// <summary>
        /// The app-wide file. It is read only through the AppSettings section.
        /// </summary>
        private readonly IniSettings _appIni;
        /// <summary>
        /// Points to either the local-storage file or the app file itself, depending on
        /// UserSettingsLocation or on a failed start.
        /// </summary>
        private IniSettings _iniUser;
        /// <summary>
        /// Not readonly, so UseLoggerFactory can swap in a logger from a different factory after
        /// construction.
        /// </summary>
        private ILogger _logger;


        public SettingsStorageService(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<SettingsStorageService>();
            var iniFilePath = AppStartupInfo.ExecutablePath.ChangeFileExtension("ini");
            _appIni = new IniSettings(iniFilePath);
            try
            {
                InitUserSettingsIni();
            }
            catch (Exception ex)
            {
                // The fallback stores user values in the app ini, under the UserSettings section,
                // so settings still load and save after the error.
                _iniUser = new IniSettings(_appIni.SettingsFile);
                _logger.LogError(ex, "Error loading user settings");
                // The error is both logged and shown to the user, and construction still
                // completes.
                ex.ShowErrorMessageBox(true, "Error loading user settings");
            }
        }


        /// <summary>
        /// Tells the nullable checker that _iniUser is set once this returns, so the constructor
        /// needs no null checks after the call.
        /// </summary>
        [MemberNotNull(nameof(_iniUser))]
        private string InitUserSettingsIni()
        {
            // A value of 0, which is also the result when the key is missing, selects the per-user
            // file. Any other number keeps user values in the app file.
            var userSettingsLocation = _appIni.GetValue(AppSettingsSection, "UserSettingsLocation", 0);
            var userSettingsPath = _appIni.SettingsFile;
            if (userSettingsLocation == 0)
                userSettingsPath = Path.Combine(AppVariables.AppUserLocalStorageFolder, AppStartupInfo.ExecutableName.ChangeFileExtension("ini"));

            // When the check fails, the folder containing the user file is created before
            // IniSettings is given the path.
            if (!FileHelper.DirectoryExists(userSettingsPath, false))
                FileHelper.CreateDirectory(userSettingsPath.GetDirectoryPath());

            _iniUser = new IniSettings(userSettingsPath);
            return userSettingsPath;
        }


        /// <summary>
        /// Reads only the UserSettings section, so a key name cannot collide with an AppSettings
        /// key even when both sections share one file.
        /// </summary>
        public T GetUserSetting<T>(string key, T defaultValue)
        {
            return _iniUser.GetValue(UserSettingsSection, key, defaultValue);
        }


        /// <summary>
        /// Writes the values into the user settings; a null value removes its key.
        /// </summary>
        public void SetUserSettings(IReadOnlyDictionary<string, object?> values)
        {
            _iniUser.SetValues(UserSettingsSection, values);
        }


        /// <summary>
        /// Always reads the app file, wherever user settings live.
        /// </summary>
        public T GetAppSetting<T>(string key, T defaultValue)
        {
            return _appIni.GetValue(AppSettingsSection, key, defaultValue);
        }


        /// <summary>
        /// Later messages go to loggers of this factory, e.g. once the user's log options are applied.
        /// </summary>
        public void UseLoggerFactory(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<SettingsStorageService>();
        }


        /// <summary>
        /// Marker file beside the user settings; it outlives a failed settings save of a withdrawal.
        /// </summary>
        public string AnalyticsConsentRevocationFile =>
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_iniUser.SettingsFile))!, "usage-analytics-consent-revocation.marker");

        /// <summary>
        /// Sits in the same folder as the analytics marker, under its own file name, so each
        /// consent has its own marker.
        /// </summary>
        public string DiagnosticConsentRevocationFile =>
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_iniUser.SettingsFile))!, "diagnostic-consent-revocation.marker");


        /// <summary>
        /// Missing or unreadable values come back as defaults, which the consent policy turns into Unanswered.
        /// </summary>
        public AnalyticsConsentState LoadAnalyticsConsent() => new()
        {
            PolicyVersion = GetUserSetting("AnalyticsConsentPolicyVersion", 0),
            CopyVersion = GetUserSetting("AnalyticsConsentCopyVersion", 0),
            Decision = GetUserSetting("AnalyticsConsentDecision", AnalyticsConsentDecision.Unanswered),
            DecisionUtcTicks = GetUserSetting("AnalyticsConsentDecisionUtcTicks", 0L),
            ConsentLocale = GetUserSetting("AnalyticsConsentLocale", string.Empty),
            ConsentAppVersion = GetUserSetting("AnalyticsConsentAppVersion", string.Empty)
        };


        /// <summary>
        /// IO and access failures reach the caller, which keeps the revocation marker for them.
        /// </summary>
        public void SaveAnalyticsConsent(AnalyticsConsentState state)
        {
            // All six keys go in one SetValues call, and each one matches the key that
            // LoadAnalyticsConsent reads.
            _iniUser.SetValues(UserSettingsSection, new Dictionary<string, object?>
            {
                ["AnalyticsConsentPolicyVersion"] = state.PolicyVersion,
                ["AnalyticsConsentCopyVersion"] = state.CopyVersion,
                ["AnalyticsConsentDecision"] = state.Decision,
                ["AnalyticsConsentDecisionUtcTicks"] = state.DecisionUtcTicks,
                ["AnalyticsConsentLocale"] = state.ConsentLocale,
                ["AnalyticsConsentAppVersion"] = state.ConsentAppVersion
            });
        }


        /// <summary>
        /// Uses the same layout as the analytics state, but with Diagnostic-prefixed keys, so the
        /// two consents never overwrite each other.
        /// </summary>
        public DiagnosticConsentState LoadDiagnosticConsent() => new()
        {
            PolicyVersion = GetUserSetting("DiagnosticConsentPolicyVersion", 0),
            CopyVersion = GetUserSetting("DiagnosticConsentCopyVersion", 0),
            Decision = GetUserSetting("DiagnosticConsentDecision", DiagnosticConsentDecision.Unanswered),
            DecisionUtcTicks = GetUserSetting("DiagnosticConsentDecisionUtcTicks", 0L),
            ConsentLocale = GetUserSetting("DiagnosticConsentLocale", string.Empty),
            ConsentAppVersion = GetUserSetting("DiagnosticConsentAppVersion", string.Empty)
        };


        /// <summary>
        /// Like SaveAnalyticsConsent, this writes all six diagnostic keys together and lets write
        /// failures reach the caller.
        /// </summary>
        public void SaveDiagnosticConsent(DiagnosticConsentState state)
        {
            _iniUser.SetValues(UserSettingsSection, new Dictionary<string, object?>
            {
                ["DiagnosticConsentPolicyVersion"] = state.PolicyVersion,
                ["DiagnosticConsentCopyVersion"] = state.CopyVersion,
                ["DiagnosticConsentDecision"] = state.Decision,
                ["DiagnosticConsentDecisionUtcTicks"] = state.DecisionUtcTicks,
                ["DiagnosticConsentLocale"] = state.ConsentLocale,
                ["DiagnosticConsentAppVersion"] = state.ConsentAppVersion
            });
        }


        /// <summary>
        /// Set once the first-use sharing offer has been shown, however it was closed.
        /// </summary>
        public bool DiagnosticConsentOffered => GetUserSetting(DiagnosticConsentOfferedKey, false);

        /// <summary>
        /// Stores true, after which DiagnosticConsentOffered returns true instead of its false
        /// default.
        /// </summary>
        public void MarkDiagnosticConsentOffered()
        {
            _iniUser.SetValues(UserSettingsSection, new Dictionary<string, object?> { [DiagnosticConsentOfferedKey] = true });
        }


        /// <summary>
        /// Reads the usage-analytics choice the installer handed over and removes its keys, so it applies once.
        /// Only the current policy and copy, shown in the copy locale, count; anything else yields null and the
        /// app asks itself. Null as well when the keys can't be removed; they are read again on the next start.
        /// </summary>
        public AnalyticsConsentInstallerEvidence? TryConsumeInstallerAnalyticsConsentGrant()
        {
            // Every value is read before the keys are removed, because removing them first would
            // lose the handoff.
            var presented = GetUserSetting(InstallerSharingChoiceHandoff.AnalyticsPresentedKey, false);
            var granted = GetUserSetting(InstallerSharingChoiceHandoff.AnalyticsGrantedKey, false);
            var policyVersion = GetUserSetting(InstallerSharingChoiceHandoff.AnalyticsPolicyVersionKey, 0);
            var copyVersion = GetUserSetting(InstallerSharingChoiceHandoff.AnalyticsCopyVersionKey, 0);
            var locale = GetUserSetting(InstallerSharingChoiceHandoff.AnalyticsLocaleKey, string.Empty);
            // When neither flag is set, no handoff exists, and nothing is removed or logged.
            if (!presented && !granted)
                return null;

            // Removal happens before validation, so an outdated handoff is also discarded and not
            // read again on later starts.
            if (!TryRemoveUserSettings(
                    InstallerSharingChoiceHandoff.AnalyticsPresentedKey,
                    InstallerSharingChoiceHandoff.AnalyticsGrantedKey,
                    InstallerSharingChoiceHandoff.AnalyticsPolicyVersionKey,
                    InstallerSharingChoiceHandoff.AnalyticsCopyVersionKey,
                    InstallerSharingChoiceHandoff.AnalyticsLocaleKey))
                return null;

            // Missing keys read as 0 or empty, so a partial handoff passes only if those defaults
            // match the current policy, copy and locale. The locale must match exactly, with case
            // counted.
            if (policyVersion != AnalyticsConsentPolicy.CurrentPolicyVersion
                || copyVersion != AnalyticsConsentPolicy.CurrentCopyVersion
                || !string.Equals(locale, InstallerSharingChoiceHandoff.CurrentCopyLocale, StringComparison.Ordinal))
                return null;

            // WasPresented is true even when only the granted flag was set, because reaching this
            // point means at least one flag was true. For example, presented false and granted
            // true gives WasPresented true and Granted true.
            return new AnalyticsConsentInstallerEvidence(locale, WasPresented: true, Granted: granted);
        }


        /// <summary>
        /// The diagnostic twin of <see cref="TryConsumeInstallerAnalyticsConsentGrant"/>; the installer marks its
        /// sharing page as presented with the shared key.
        /// </summary>
        public DiagnosticConsentInstallerEvidence? TryConsumeInstallerDiagnosticConsentGrant()
        {
            // The presented flag uses InstallerSharingChoiceHandoff's shared key, not a
            // diagnostic-specific one, and it is deleted below together with the diagnostic keys.
            var presented = GetUserSetting(InstallerSharingChoiceHandoff.PresentedKey, false);
            var granted = GetUserSetting(DiagnosticConsentInstallerGrant.GrantedKey, false);
            var policyVersion = GetUserSetting(DiagnosticConsentInstallerGrant.PolicyVersionKey, 0);
            var copyVersion = GetUserSetting(DiagnosticConsentInstallerGrant.CopyVersionKey, 0);
            var locale = GetUserSetting(DiagnosticConsentInstallerGrant.LocaleKey, string.Empty);
            // Uses the same rule as the analytics version: with no presented or granted flag, the
            // keys stay as they are and null is returned.
            if (!presented && !granted)
                return null;

            if (!TryRemoveUserSettings(
                    InstallerSharingChoiceHandoff.PresentedKey,
                    DiagnosticConsentInstallerGrant.GrantedKey,
                    DiagnosticConsentInstallerGrant.PolicyVersionKey,
                    DiagnosticConsentInstallerGrant.CopyVersionKey,
                    DiagnosticConsentInstallerGrant.LocaleKey))
                return null;

            // Checks against DiagnosticConsentPolicy and the diagnostic copy locale, so an
            // analytics version match cannot validate a diagnostic grant.
            if (policyVersion != DiagnosticConsentPolicy.CurrentPolicyVersion
                || copyVersion != DiagnosticConsentPolicy.CurrentCopyVersion
                || !string.Equals(locale, DiagnosticConsentInstallerGrant.CurrentCopyLocale, StringComparison.Ordinal))
                return null;

            // Granted carries the installer's choice, which may be false when the page was shown
            // and declined.
            return new DiagnosticConsentInstallerEvidence(locale, WasPresented: true, Granted: granted);
        }


        /// <summary>
        /// Maps each key to null, which SetUserSettings treats as removal, so all the keys go in a
        /// single write.
        /// </summary>
        private bool TryRemoveUserSettings(params string[] keys)
        {
            try
            {
                // A key passed twice makes ToDictionary throw ArgumentException, and that is not
                // caught by the filter below.
                _iniUser.SetValues(UserSettingsSection, keys.ToDictionary(key => key, _ => (object?)null));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are turned into false here. Any other exception
                // reaches the TryConsume caller.
                _logger.LogWarning(ex, "Could not remove the installer's sharing choices from the user settings");
                return false;
            }
        }



    }
}
