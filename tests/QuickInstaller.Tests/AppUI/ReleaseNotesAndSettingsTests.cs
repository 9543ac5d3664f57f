/*
 * Exercises release-notes presentation across simulated launches, settings commits with
 * validation, storage and effect failures, and the composed settings workspace and analytics
 * deletion against a local service. Each release-notes launch builds a fresh coordinator over one
 * shared marker file, so what one launch records decides what the next shows. The commit tests
 * drive a coordinator over an int snapshot whose save delegate and effects fail on demand, then
 * retry. The workspace tests point user storage at a per-test instance folder through an
 * environment variable, delete that folder afterwards and restore the variable, which is why that
 * class does not run in parallel.
 */
using FENDANIA.App.Models;
using FENDANIA.App.UI;
using FENDANIA.App.UI.Analytics;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.ReleaseNotes;
using FENDANIA.App.UI.Services;
using FENDANIA.App.UI.Settings;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.App.Web;
using FENDANIA.App.Web.Clients;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuickInstaller.Service;
using QI.ReleaseNotes;
using ZalnoRia.Core;

namespace QuickInstaller.Tests.AppUI;

[TestClass]
public sealed class ReleaseNotesPresentationTests
{
    /// <summary>
    /// Counts presentations instead of showing a dialog, so a test can check how many times each
    /// launch presented the notes.
    /// </summary>
    private sealed class CountingPresenter : IReleaseNotesPresenter
    {
        public int Presented;

        public ValueTask PresentAsync(ReleaseNotesDialogViewModel viewModel, CancellationToken cancellationToken)
        {
            Presented++;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Uses the given version string for both of the entry's first two arguments and gives it one
    /// text group with a single line.
    /// </summary>
    private static ReleaseNoteEntry Entry(string version) =>
        new(version, version, new DateOnly(2026, 12, 1), [new ReleaseNoteTextGroup("New", ["a change"])], []);

    /// <summary>
    /// One application start at the given build version: a new coordinator on the Release channel
    /// over the marker file at the store path, paired with its own counting presenter.
    /// </summary>
    private static (ReleaseNotesPresentationCoordinator Coordinator, CountingPresenter Presenter) Launch(string store, string version)
    {
        var presenter = new CountingPresenter();
        return (new ReleaseNotesPresentationCoordinator(Entry(version), ReleaseNotesChannel.Release, 5,
            new FileReleaseNotesPresentationMarkerStore(store), presenter, NullLogger<ReleaseNotesPresentationCoordinator>.Instance), presenter);
    }

    [TestMethod]
    public async Task The_notes_show_once_after_an_upgrade_and_not_on_a_first_install()
    {
        // A unique temp file per run keeps marker state from leaking between runs; the finally
        // block deletes it.
        var store = Path.Combine(Path.GetTempPath(), $"qi-notes-{Guid.NewGuid():N}.json");
        try
        {
            // No marker exists yet, so this launch counts as a first install and shows nothing
            // even though the eligibility callback returns true.
            var (first, firstPresenter) = Launch(store, "1.0.0.0");
            (await first.PresentIfEligibleAsync(() => true)).ShouldBeFalse();
            first.Dispose();

            // On the upgrade, an ineligible call shows nothing and leaves the notes owed, the
            // first eligible call shows them, and a further call finds them already shown.
            var (upgraded, presenter) = Launch(store, "1.1.0.0");
            (await upgraded.PresentIfEligibleAsync(() => false)).ShouldBeFalse();
            (await upgraded.PresentIfEligibleAsync(() => true)).ShouldBeTrue();
            (await upgraded.PresentIfEligibleAsync(() => true)).ShouldBeFalse();
            upgraded.Dispose();

            // A new launch at the same version reads the marker back from the file and shows
            // nothing.
            var (again, againPresenter) = Launch(store, "1.1.0.0");
            (await again.PresentIfEligibleAsync(() => true)).ShouldBeFalse();
            again.Dispose();

            (firstPresenter.Presented, presenter.Presented, againPresenter.Presented).ShouldBe((0, 1, 0));
        }
        finally
        {
            File.Delete(store);
        }
    }

    [TestMethod]
    public void The_shipped_catalog_has_the_entry_of_a_release_build()
    {
        // Walks up from the test output folder to the folder holding the solution file; if none is
        // found, GetDirectoryName returns null at the root and the following Path.Combine throws.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "QuickInstaller.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var catalog = ReleaseNotesCatalogCodec.Parse(File.ReadAllBytes(Path.Combine(root, "FENDANIA.App", "src", "ReleaseNotes", "release-notes.json")));

        // The shipped catalog must hold the entry of the release build, while a build with no
        // entry makes SelectForBuild throw.
        ReleaseNotesCatalogRules.SelectForBuild(catalog, ReleaseNotesChannel.Release, "1.0.0.0").Version.ShouldBe("1.0.0.0");
        Should.Throw<InvalidOperationException>(() => ReleaseNotesCatalogRules.SelectForBuild(catalog, ReleaseNotesChannel.Release, "0.9.0.0"));
    }
}

[TestClass]
public sealed class SettingsCommitTests
{
    /// <summary>
    /// An effect that records each value it applies, unless the failure function returns an
    /// exception for that value, which is thrown before anything is recorded.
    /// </summary>
    private sealed class Effect(SettingsEffectId id, Func<int, Exception?> failure) : ISettingsEffect<int>
    {
        public readonly List<int> Applied = [];

        public SettingsEffectId Id => id;

        public ValueTask ApplyAsync(int previous, int current, CancellationToken cancellationToken)
        {
            if (failure(current) is { } error)
            {
                throw error;
            }
            Applied.Add(current);
            return ValueTask.CompletedTask;
        }
    }

    [TestMethod]
    public async Task Invalid_settings_are_not_saved_and_a_failed_save_is_retried()
    {
        var saved = new List<int>();
        // Toggled by the test so the save delegate throws until the retry.
        var failSave = true;
        var coordinator = new SettingsCommitCoordinator<int>(0, (value, _) =>
        {
            if (failSave) throw new IOException("disk full");
            saved.Add(value);
            return ValueTask.CompletedTask;
        });

        // The validator rejects negatives, so the commit stops before saving and the status
        // carries the validator's message.
        var invalid = await coordinator.CommitAsync(_ => -1, value => value < 0 ? SettingsValidationResult.Invalid("negative") : SettingsValidationResult.Valid);
        invalid.Outcome.ShouldBe(SettingsCommitOutcome.ValidationFailed);
        invalid.Status.ValidationMessage.ShouldBe("negative");

        // The save throws, so the committed snapshot stays at 0: a value counts as committed only
        // once the save succeeds.
        var failed = await coordinator.CommitAsync(_ => 5);
        failed.Outcome.ShouldBe(SettingsCommitOutcome.StorageFailed);
        failed.Status.StorageError.ShouldBeOfType<IOException>();
        coordinator.CommittedSnapshot.ShouldBe(0);

        failSave = false;
        // The retry saves the pending 5 without a new edit, so the save delegate records it
        // exactly once.
        var retried = await coordinator.RetryAsync();
        retried.Outcome.ShouldBe(SettingsCommitOutcome.Saved);
        (coordinator.CommittedSnapshot, saved.Single()).ShouldBe((5, 5));
        (await coordinator.CommitAsync(value => value)).Outcome.ShouldBe(SettingsCommitOutcome.NoChanges);
    }

    [TestMethod]
    public async Task A_failed_effect_keeps_the_save_and_only_it_is_retried()
    {
        var failTheme = true;
        // The theme effect fails until failTheme is cleared, while the language effect always
        // succeeds.
        var theme = new Effect(SettingsEffectId.ThemeAndColorMode, _ => failTheme ? new InvalidOperationException("no theme") : null);
        var language = new Effect(SettingsEffectId.UiLanguage, _ => null);
        var coordinator = new SettingsCommitCoordinator<int>(0, (_, _) => ValueTask.CompletedTask, [theme, language]);

        var result = await coordinator.CommitAsync(_ => 1, effects: [SettingsEffectId.ThemeAndColorMode, SettingsEffectId.UiLanguage]);

        // Effect failures do not undo the save: the outcome is EffectsFailed while the save state
        // is Saved and only the theme effect is listed as failed.
        result.Outcome.ShouldBe(SettingsCommitOutcome.EffectsFailed);
        result.Status.Save.ShouldBe(SettingsSaveState.Saved);
        result.Status.EffectFailures!.Single().Effect.ShouldBe(SettingsEffectId.ThemeAndColorMode);
        // An unchanged and then an invalid commit leave the save, and so its retry, in place.
        (await coordinator.CommitAsync(value => value)).Outcome.ShouldBe(SettingsCommitOutcome.NoChanges);
        (await coordinator.CommitAsync(_ => -1, _ => SettingsValidationResult.Invalid("negative"))).Status.CommittedRevision.ShouldBe(1);
        // With the theme now working, the retry runs only the failed effect: the theme applies
        // once, on the retry, and the language once, on the first commit.
        failTheme = false;
        (await coordinator.RetryAsync()).Outcome.ShouldBe(SettingsCommitOutcome.Saved);
        (theme.Applied.Count, language.Applied.Count).ShouldBe((1, 1));
    }
}

[TestClass]
[DoNotParallelize]
public sealed class SettingsWorkspaceTests
{
    /// <summary>
    /// Fails only for the theme id "missing", so a test can make the theme effect fail by setting
    /// that id.
    /// </summary>
    private sealed class Themes : FENDANIA.App.UI.Theming.IThemeManager
    {
        public ThemeSelection Current => default!;
        public IReadOnlyList<FENDANIA.App.UI.Theming.BuiltInTheme> BuiltInThemes => [];
        public void Apply(ThemeSelection selection)
        {
            if (selection.ThemeId == "missing") throw new InvalidOperationException("no such theme");
        }
        public void Dispose() { }
    }

    /// <summary>A task configuration that Windows refuses.</summary>
    private sealed class RefusedTasks : IAutomaticUpdateTaskConfigurator
    {
        /// <summary>
        /// Both task configurations report a Failed outcome with code 1.
        /// </summary>
        public PrivilegedExecutionResult Configure(AutomaticUpdateTaskOptions request, PrivilegedHostLifetime hostLifetime) => Refused;
        public PrivilegedExecutionResult ConfigureOwnedTasks(OwnedTaskConfigurationChoices choices, PrivilegedHostLifetime hostLifetime) => Refused;
        private static PrivilegedExecutionResult Refused => new(PrivilegedExecutionOutcome.Failed, 1, "refused");
    }

    /// <summary>
    /// Start, wait and process all complete at once, with no deletion work.
    /// </summary>
    private sealed class NoDeletion : IDiagnosticLifecycleService, IAnalyticsDeletionService
    {
        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task WhenDeletionRequestRecordedAsync(CancellationToken ct) => Task.CompletedTask;
        public Task ProcessPendingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    // As ViewModelLocator composes it, over the user settings file of this test's instance.
    private static SettingsViewModel Open(SettingsModel settings)
    {
        var storage = new SettingsStorageService(NullLoggerFactory.Instance);
        // Diagnostic consent state lives only in this local variable for the life of the
        // workspace.
        DiagnosticConsentState? diagnostics = null;
        var diagnosticConsent = new DiagnosticConsentCoordinator(() => diagnostics!, state => diagnostics = state, () => false, () => { },
            revocationStore: new FileDiagnosticConsentRevocationStore(storage.DiagnosticConsentRevocationFile));
        return new SettingsViewModel(NullLoggerFactory.Instance, settings, storage, new ZalnoRia.Core.WPF.Localization.JsonLanguageProvider(),
            new Themes(), new RefusedTasks(), new DiagnosticConsentSettingsWorkflow(diagnosticConsent, new NoDeletion()),
            new AnalyticsConsentSettingsWorkflow(new AnalyticsConsentCoordinator(storage),
                new AnalyticsIdentifierManager(new FileAnalyticsStateStore(NullLogger<FileAnalyticsStateStore>.Instance)), new NoDeletion()));
    }

    [TestMethod]
    public async Task The_service_address_loads_back_and_a_task_that_failed_is_saved_as_it_was()
    {
        // Saves the old value and sets a unique instance name, so the user storage folder belongs
        // to this test alone.
        var previous = Environment.GetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE");
        Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", "settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var standIn = new Uri("http://127.0.0.1:5105/");
            var workspace = Open(new SettingsModel { ServiceUrl = standIn });
            // Persists the address so a later workspace can load it from the file.
            workspace.SaveUserSettings();
            // The refused task configuration makes the owned-task effect fail while its save
            // stands.
            workspace.StartWithWindows = true;
            await workspace.ApplyPendingOwnedTasksAsync();
            workspace.CommitStatus.ShouldBe(SettingsCommitDisplayState.SavedEffectFailed);
            // Close again after another effect failed: its retry runs no task effect.
            workspace.Settings.ThemeId = "missing";
            await workspace.CommitPendingSettingsAsync();
            await workspace.ApplyPendingOwnedTasksAsync();
            workspace.CommitStatus.ShouldBe(SettingsCommitDisplayState.SavedEffectFailed);

            // A fresh workspace over an empty model reads the saved settings: the address comes
            // back, and start-with-Windows is false because the task that failed is saved as it
            // was.
            var next = Open(new SettingsModel());
            next.Settings.ServiceUrl.ShouldBe(standIn);
            next.StartWithWindows.ShouldBeFalse();
        }
        finally
        {
            Directory.Delete(AppVariables.AppUserLocalStorageFolder, true);
            Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", previous);
        }
    }

    // The service client as ViewModelLocator wires it.
    internal static IQuickInstallerClient Client(string serviceUrl)
    {
        // The client gets its address from the SettingsModel registered here, so each call can
        // target a different service.
        var services = new ServiceCollection();
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton(new SettingsModel { ServiceUrl = new Uri(serviceUrl) });
        services.ConfigureApiClient(QuickInstallerClientCredentials.ClientId, QuickInstallerClientCredentials.Scope, QuickInstallerClientCredentials.ApiKey);
        return new QuickInstallerClient(services.BuildServiceProvider().GetRequiredService<IApiClient>());
    }

    [TestMethod]
    public void The_e_mail_box_refuses_an_address_that_is_not_one()
    {
        "tester(at)example".IsValidEmailAddress().ShouldBeFalse(); // EmailValidationRule's check
        "tester@example.com".IsValidEmailAddress().ShouldBeTrue();
    }

    [TestMethod]
    public async Task Analytics_withdrawn_while_the_service_is_unreachable_stay_pending_until_a_later_start_deletes_them()
    {
        var previous = Environment.GetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE");
        Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", "analytics-" + Guid.NewGuid().ToString("N"));
        // Port 0 lets the OS pick a free port; the address actually bound is read from the host's
        // Urls afterwards.
        await using var service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await service.StartAsync();
        try
        {
            // The analytics state as the file keeps it between starts (the file store needs DPAPI).
            var state = new VolatileAnalyticsStateStore();
            // Identifiers live in the in-memory state, so a second manager over the same state
            // sees what this one left pending.
            var identifiers = new AnalyticsIdentifierManager(state);
            var sharing = new AnalyticsConsentSettingsWorkflow(new AnalyticsConsentCoordinator(new SettingsStorageService(NullLoggerFactory.Instance),
                localeProvider: () => "en", appVersionProvider: () => "1.0.0.0"),
                identifiers, new AnalyticsDeletionService(identifiers, Client("http://127.0.0.1:1/")));
            await sharing.SetSharingEnabledAsync(true, CancellationToken.None);
            // Withdrawing consent tries the deletion, which fails with an AggregateException, and
            // the identifier stays pending.
            await Should.ThrowAsync<AggregateException>(sharing.SetSharingEnabledAsync(false, CancellationToken.None));
            (await identifiers.GetPendingDeletionIdentifiersAsync(CancellationToken.None)).Count.ShouldBe(1);

            // The next start, with the service reachable.
            var atStart = new AnalyticsIdentifierManager(state);
            // With the running service reachable, processing pending deletions clears the pending
            // identifier.
            await new AnalyticsDeletionService(atStart, Client(service.Urls.First() + "/")).ProcessPendingAsync(CancellationToken.None);
            (await atStart.GetPendingDeletionIdentifiersAsync(CancellationToken.None)).ShouldBeEmpty();
        }
        finally
        {
            // Deletes this test's instance folder, then restores the variable for the other tests.
            Directory.Delete(AppVariables.AppUserLocalStorageFolder, true);
            Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", previous);
        }
    }
}
