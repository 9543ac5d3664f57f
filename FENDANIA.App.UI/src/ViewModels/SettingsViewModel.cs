using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Analytics;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Services;
using FENDANIA.App.UI.Settings;
using FENDANIA.App.UI.Theming;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.Core.WPF.Localization;

namespace FENDANIA.App.UI.ViewModels
{
    /// <summary>
    /// The settings workspace. It loads the user settings into the shared SettingsModel, commits the
    /// values edited there (persisted to the user settings, then theme, language, logging and the app
    /// lists follow), applies the owned tasks (start with Windows, daily updates) on request and saves
    /// the view settings on exit.
    /// </summary>
    public class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The settings stored as user settings: every simple value of the model the settings file
        /// keeps. IsDarkMode is legacy and no longer written.
        /// </summary>
        private static readonly PropertyInfo[] StoredProperties = typeof(SettingsModel).GetProperties()
            .Where(property => property.CanRead && property.SetMethod?.IsPublic == true
                && property.GetCustomAttribute<JsonIgnoreAttribute>() is null
                && property.Name != nameof(SettingsModel.IsDarkMode)
                && IsStoredType(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType))
            .ToArray();

        private static readonly SettingsEffectId[] SettingsValueEffects =
        [
            SettingsEffectId.ThemeAndColorMode,
            SettingsEffectId.UiLanguage,
            SettingsEffectId.Logging,
            SettingsEffectId.AppListPresentation
        ];

        private static readonly SettingsEffectId[] OwnedTaskEffects =
        [
            SettingsEffectId.StartupRegistration,
            SettingsEffectId.AutomaticUpdateTaskRegistration
        ];

        private readonly ILogger _logger;
        private readonly SettingsStorageService _storage;
        private readonly IThemeManager _themeManager;
        private readonly DiagnosticConsentSettingsWorkflow _diagnosticConsent;
        private readonly AnalyticsConsentSettingsWorkflow _analyticsConsent;
        private readonly SettingsCommitCoordinator<SettingsSnapshot> _commits;
        private readonly SettingsCommitFailureBoundary _failureBoundary;
        private readonly IActiveInstallationAnalytics? _activeInstallation;
        private OwnedTaskConfigurationChoices _pendingOwnedTasks;
        // The task choices that took effect: the settings file keeps these, not a choice whose
        // effect failed or was cancelled.
        private OwnedTaskConfigurationChoices _appliedOwnedTasks;

        public SettingsViewModel(ILoggerFactory loggerFactory, SettingsModel settings, SettingsStorageService storage,
            JsonLanguageProvider languageProvider, IThemeManager themeManager,
            IAutomaticUpdateTaskConfigurator taskConfigurator,
            DiagnosticConsentSettingsWorkflow diagnosticConsent, AnalyticsConsentSettingsWorkflow analyticsConsent,
            IFailureReporter? failureReporter = null, IActiveInstallationAnalytics? activeInstallation = null)
        {
            LoggerFactory = loggerFactory;
            Settings = settings;
            _logger = loggerFactory.CreateLogger<SettingsViewModel>();
            _storage = storage;
            _themeManager = themeManager;
            _diagnosticConsent = diagnosticConsent;
            _analyticsConsent = analyticsConsent;
            _activeInstallation = activeInstallation;
            _failureBoundary = new SettingsCommitFailureBoundary(_logger, failureReporter ?? NullFailureReporter.Instance);

            LoadUserSettings();
            LoadViewSettings();
            var loaded = new SettingsSnapshot(ReadValues(), LoadOwnedTasks());
            _pendingOwnedTasks = _appliedOwnedTasks = loaded.OwnedTasks;
            _commits = new SettingsCommitCoordinator<SettingsSnapshot>(loaded, PersistAsync,
            [
                new ThemeAndColorModeSettingsEffect(themeManager),
                new UiLanguageSettingsEffect(languageProvider),
                new LoggingSettingsEffect(),
                new AppListPresentationSettingsEffect(settings, () => SettingsHasEvent?.Invoke(this, EventArgs.Empty)),
                new StartupRegistrationSettingsEffect(taskConfigurator, settings),
                new AutomaticUpdateTaskRegistrationSettingsEffect(taskConfigurator, settings)
            ]);
            _commits.StatusChanged += (_, _) => OnPropertyChanged(nameof(CommitStatus));

            try
            {
                _themeManager.Apply(ThemeAndColorModeSettingsEffect.GetSelection(loaded));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error applying the theme");
            }
        }

        public event EventHandler? SettingsHasEvent;

        public event EventHandler? OnDeleteCache;

        public ILoggerFactory LoggerFactory { get; }

        public SettingsModel Settings { get; }

        public static string ViewSettingsFile => Path.Combine(AppVariables.AppUserLocalStorageFolder, "ViewSettings.json");

        /// <summary>
        /// Effects still running count as saving; a failed or cancelled effect shows after the save.
        /// </summary>
        public SettingsCommitDisplayState CommitStatus => _commits.Status switch
        {
            { Validation: SettingsValidationState.Invalid } => SettingsCommitDisplayState.ValidationFailed,
            { Save: SettingsSaveState.Saving } or { Effects: SettingsEffectState.Applying } => SettingsCommitDisplayState.Saving,
            { Save: SettingsSaveState.Failed } => SettingsCommitDisplayState.SaveFailed,
            { Effects: SettingsEffectState.Failed } => SettingsCommitDisplayState.SavedEffectFailed,
            { Effects: SettingsEffectState.Cancelled } => SettingsCommitDisplayState.SavedEffectCancelled,
            { Save: SettingsSaveState.Saved } => SettingsCommitDisplayState.Saved,
            _ => SettingsCommitDisplayState.Idle
        };

        public bool HasPendingOwnedTaskChanges => _pendingOwnedTasks != _commits.CommittedSnapshot.OwnedTasks;

        public bool StartWithWindows
        {
            get => _pendingOwnedTasks.AutoStart == OwnedTaskDesiredState.Enabled;
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { AutoStart = ToDesiredState(value) });
        }

        public bool ScheduledUpdatesEnabled
        {
            get => _pendingOwnedTasks.DailyUpdates == OwnedTaskDesiredState.Enabled;
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { DailyUpdates = ToDesiredState(value) });
        }

        public bool ScheduledUpdateInstalledApps
        {
            get => _pendingOwnedTasks.UpdateInstalledApps;
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { UpdateInstalledApps = value });
        }

        public bool ScheduledUpdatePortableApps
        {
            get => _pendingOwnedTasks.UpdatePortableApps;
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { UpdatePortableApps = value });
        }

        public short ScheduledUpdateDays
        {
            get => _pendingOwnedTasks.IntervalDays;
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { IntervalDays = value });
        }

        public TimeSpan ScheduledUpdateTime
        {
            get => TimeSpan.FromMinutes(_pendingOwnedTasks.StartMinuteOfDay);
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { StartMinuteOfDay = (int)value.TotalMinutes });
        }

        public bool ScheduledUpdateOnlyWhenIdle
        {
            get => _pendingOwnedTasks.OnlyWhenIdle;
            set => SetPendingOwnedTasks(_pendingOwnedTasks with { OnlyWhenIdle = value });
        }

        private RelayCommand? _deleteCacheCommand;
        public RelayCommand DeleteCacheCommand => _deleteCacheCommand ??= new RelayCommand(
            () => OnDeleteCache?.Invoke(this, EventArgs.Empty));

        /// <summary>
        /// Commits the values edited in the model: they are persisted, then the effects of those that
        /// changed run.
        /// </summary>
        public async Task CommitPendingSettingsAsync()
        {
            var values = ReadValues();
            var result = await _commits.CommitAsync(committed => committed with { Values = values },
                effects: SettingsValueEffects);
            ObserveFailures(result);
        }

        public Task WhenSettingsCommitsIdleAsync() => _commits.WhenIdleAsync();

        /// <summary>
        /// Applies the changed task choices; without changes, tasks (or a save) whose last apply
        /// failed are retried.
        /// </summary>
        public async Task ApplyPendingOwnedTasksAsync()
        {
            var pending = _pendingOwnedTasks;
            var result = HasPendingOwnedTaskChanges
                ? await _commits.CommitAsync(committed => committed with { OwnedTasks = pending },
                    effects: OwnedTaskEffects)
                : await _commits.RetryAsync();
            ObserveFailures(result);
            SaveAppliedOwnedTasks(result);
            OnPropertyChanged(nameof(HasPendingOwnedTaskChanges));
        }

        public async Task ApplySharingChoicesAsync(SharingConsentChoices choices, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(choices);
            await _diagnosticConsent.SetSharingEnabledAsync(choices.ShareDiagnostics, cancellationToken);
            await _analyticsConsent.SetSharingEnabledAsync(choices.ShareAnalytics, cancellationToken);
            // Once usage analytics may be shared, today's active-installation report goes.
            if (choices.ShareAnalytics && _activeInstallation is not null)
                await _activeInstallation.RecordActivityAsync(cancellationToken);
        }

        /// <summary>Unticking withdraws the consent, which asks the service to delete what was shared.</summary>
        public bool ShareDiagnostics
        {
            get => _diagnosticConsent.IsSharingEnabled;
            set => _ = ChangeSharingAsync(new SharingConsentChoices(value, ShareAnalytics));
        }

        public bool ShareAnalytics
        {
            get => _analyticsConsent.IsSharingEnabled;
            set => _ = ChangeSharingAsync(new SharingConsentChoices(ShareDiagnostics, value));
        }

        private async Task ChangeSharingAsync(SharingConsentChoices choices)
        {
            try
            {
                await ApplySharingChoicesAsync(choices, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Changing the sharing choices failed");
            }
            OnPropertyChanged(nameof(ShareDiagnostics));
            OnPropertyChanged(nameof(ShareAnalytics));
        }

        /// <summary>
        /// Windows switched between light and dark: the committed theme is applied again, which
        /// follows the new mode when it is set to follow the system.
        /// </summary>
        public void SystemColorModeChanged()
        {
            _themeManager.Apply(ThemeAndColorModeSettingsEffect.GetSelection(_commits.CommittedSnapshot));
        }

        /// <summary>
        /// Saves the user settings as they are in the model and the view settings, even when
        /// MainViewModel.SkipSaveSettings is set (the exit sets it, then saves here once).
        /// </summary>
        public void SaveUserSettings()
        {
            _storage.SetUserSettings(ReadValues().ToDictionary(value => value.Key, value => (object?)value.Value));
            JsonFileHelper.SaveJsonFile(Settings.AppViewSettings, ViewSettingsFile);
        }

        /// <summary>
        /// Saves the view settings unless MainViewModel.SkipSaveSettings is set.
        /// </summary>
        public void SaveViewSettings()
        {
            if (MainViewModel.SkipSaveSettings) return;
            JsonFileHelper.SaveJsonFile(Settings.AppViewSettings, ViewSettingsFile);
        }

        private static bool IsStoredType(Type type)
            => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(Uri);

        private static OwnedTaskDesiredState ToDesiredState(bool enabled)
            => enabled ? OwnedTaskDesiredState.Enabled : OwnedTaskDesiredState.Disabled;

        private void SetPendingOwnedTasks(OwnedTaskConfigurationChoices choices, [CallerMemberName] string? propertyName = null)
        {
            if (_pendingOwnedTasks == choices) return;
            _pendingOwnedTasks = choices;
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(HasPendingOwnedTaskChanges));
        }

        /// <summary>
        /// The stored values of the model as invariant text; a null value is stored empty.
        /// </summary>
        private Dictionary<string, string> ReadValues()
            => StoredProperties.ToDictionary(
                property => property.Name,
                property => Convert.ToString(property.GetValue(Settings), CultureInfo.InvariantCulture) ?? string.Empty);

        /// <summary>
        /// A missing, empty or unreadable value keeps the model's default.
        /// </summary>
        private void LoadUserSettings()
        {
            foreach (var property in StoredProperties)
            {
                var text = _storage.GetUserSetting<string?>(property.Name, null);
                if (text is null) continue;
                try
                {
                    property.SetValue(Settings, Conversion.GetValue(property.PropertyType, text));
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or OverflowException)
                {
                    _logger.LogWarning(ex, "The user setting {Name} could not be read", property.Name);
                }
            }
        }

        private void LoadViewSettings()
        {
            try
            {
                if (JsonFileHelper.ReadJsonFile<AppViewSettings>(ViewSettingsFile) is { } viewSettings)
                    Settings.AppViewSettings = viewSettings;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading view settings");
            }
        }

        /// <summary>
        /// The task choices last applied. Until the user chooses, both tasks are preserved as they are.
        /// </summary>
        private OwnedTaskConfigurationChoices LoadOwnedTasks() => new(
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.AutoStart), OwnedTaskDesiredState.Preserve),
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.DailyUpdates), OwnedTaskDesiredState.Preserve),
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.UpdateInstalledApps), true),
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.UpdatePortableApps), true),
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.IntervalDays), (short)1),
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.StartMinuteOfDay), 12 * 60),
            _storage.GetUserSetting(nameof(OwnedTaskConfigurationChoices.OnlyWhenIdle), true));

        /// <summary>
        /// The task choices are saved as they took effect; SaveAppliedOwnedTasks saves them again
        /// once their effects ran.
        /// </summary>
        private ValueTask PersistAsync(SettingsSnapshot snapshot, CancellationToken cancellationToken)
        {
            var values = snapshot.Values.ToDictionary(value => value.Key, value => (object?)value.Value);
            foreach (var (name, value) in ToStoredValues(_appliedOwnedTasks))
                values[name] = value;
            _storage.SetUserSettings(values);
            return ValueTask.CompletedTask;
        }

        private static Dictionary<string, object?> ToStoredValues(OwnedTaskConfigurationChoices tasks) => new()
        {
            [nameof(OwnedTaskConfigurationChoices.AutoStart)] = tasks.AutoStart,
            [nameof(OwnedTaskConfigurationChoices.DailyUpdates)] = tasks.DailyUpdates,
            [nameof(OwnedTaskConfigurationChoices.UpdateInstalledApps)] = tasks.UpdateInstalledApps,
            [nameof(OwnedTaskConfigurationChoices.UpdatePortableApps)] = tasks.UpdatePortableApps,
            [nameof(OwnedTaskConfigurationChoices.IntervalDays)] = tasks.IntervalDays,
            [nameof(OwnedTaskConfigurationChoices.StartMinuteOfDay)] = tasks.StartMinuteOfDay,
            [nameof(OwnedTaskConfigurationChoices.OnlyWhenIdle)] = tasks.OnlyWhenIdle
        };

        /// <summary>
        /// Keeps the task choices whose effect ran in this commit: a failed, cancelled or not retried
        /// task keeps its earlier choice in the file (this run still retries it), so the next start
        /// shows what is set.
        /// </summary>
        private void SaveAppliedOwnedTasks(SettingsCommitResult<SettingsSnapshot> result)
        {
            if (result.Outcome is not (SettingsCommitOutcome.Saved or SettingsCommitOutcome.EffectsFailed or SettingsCommitOutcome.EffectsCancelled))
                return;

            var chosen = _commits.CommittedSnapshot.OwnedTasks;
            bool TookEffect(SettingsEffectId effect) => result.Outcome != SettingsCommitOutcome.EffectsCancelled
                && result.DispatchedEffects?.Contains(effect) == true
                && result.Status.EffectFailures?.Any(failure => failure.Effect == effect) != true;
            _appliedOwnedTasks = (TookEffect(SettingsEffectId.AutomaticUpdateTaskRegistration) ? chosen : _appliedOwnedTasks) with
            {
                AutoStart = TookEffect(SettingsEffectId.StartupRegistration) ? chosen.AutoStart : _appliedOwnedTasks.AutoStart
            };
            _storage.SetUserSettings(ToStoredValues(_appliedOwnedTasks));
        }

        private void ObserveFailures(SettingsCommitResult<SettingsSnapshot> result)
        {
            // Unchanged and unavailable results carry the status of the earlier commit, whose
            // failures were already observed.
            if (result.Outcome is SettingsCommitOutcome.StorageFailed or SettingsCommitOutcome.EffectsFailed)
                _failureBoundary.Observe(result.Status);
        }
    }
}
