/*
 * Each test gets its own temporary folder, created before it runs and deleted after, and the tests
 * run one at a time. Small fakes for the run target, run presenter, licence presenter, task
 * stores, scheduled-task object and coordinator launcher record what they receive and replay
 * queued answers. This lets the tests assert on order, counts and arguments. Two tests start a
 * local service so the self-update check runs against served releases, one of them with a release
 * list written into the test folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;
using FENDANIA.App.Web;
using FENDANIA.App.Web.Clients;
using FENDANIA.App.Web.Security;
using FENDANIA.ClientUpdate.Coordinator;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.PrivilegedOperations;
using Microsoft.Extensions.Logging.Abstractions;
using QuickInstaller.Service;
using QuickInstaller.Tests.Web;
using TaskLogonType = Microsoft.Win32.TaskScheduler.TaskLogonType;
using TaskRunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel;

namespace QuickInstaller.Tests.Services;

/// <summary>The scheduled automatic-update run, its task and record, and the client's self-update with its licence.</summary>
[TestClass]
[DoNotParallelize]
public sealed class ScheduledAndSelfUpdateTests
{
    /// <summary>
    /// CheckBoth only checks the installed and portable lists; UpdateBoth adds both automatic
    /// flags, so updates are also applied to each list.
    /// </summary>
    private const ScheduledUpdateSelection CheckBoth = ScheduledUpdateSelection.Installed | ScheduledUpdateSelection.Portable;
    private const ScheduledUpdateSelection UpdateBoth = CheckBoth | ScheduledUpdateSelection.AutomaticInstalled | ScheduledUpdateSelection.AutomaticPortable;

    /// <summary>
    /// Set per test by CreateFolder; every path a test writes lies under it and is deleted with it.
    /// </summary>
    private string _folder = null!;

    [TestInitialize]
    public void CreateFolder() => _folder = Directory.CreateTempSubdirectory("qi-services-").FullName;

    [TestCleanup]
    public void DeleteFolder() => Directory.Delete(_folder, true);

    /// <summary>
    /// Creates an empty file so that paths which must exist, such as the executable, do.
    /// </summary>
    private string NewFile(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// Hands out one item list per ApplyAutomaticUpdatesAsync call, in order. A call past the last
    /// list throws IndexOutOfRangeException.
    /// </summary>
    private sealed class RunTarget(params AutomaticUpdateRunItem[][] runs) : IAutomaticUpdateRunTarget
    {
        private int _run;
        /// <summary>
        /// One entry per prepare call, holding whether available updates were to be announced.
        /// </summary>
        public readonly List<bool> Announced = [];

        public Task PrepareAutomaticUpdateRunAsync(bool announceAvailableUpdates, CancellationToken cancellationToken)
        {
            Announced.Add(announceAvailableUpdates);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<AutomaticUpdateRunItem>> ApplyAutomaticUpdatesAsync(AutomaticUpdateBatchOptions options, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<AutomaticUpdateRunItem>>(runs[_run++]);
    }

    private sealed class RunPresenter : IAutomaticUpdateRunPresenter
    {
        public readonly List<AutomaticUpdateRunOutcome> Outcomes = [];

        public void PresentAutomaticUpdateRun(AutomaticUpdateRunOutcome outcome) => Outcomes.Add(outcome);
    }

    /// <summary>Answers the licence dialog with the queued answers and records what it was shown.</summary>
    private sealed class EulaPresenter(params bool[] answers) : IClientEulaPresenter
    {
        /// <summary>
        /// Dequeue throws once the queued answers run out, so an unexpected extra prompt fails the
        /// test.
        /// </summary>
        private readonly Queue<bool> _answers = new(answers);
        public readonly List<(string Token, bool ForUpdate)> Shown = [];

        public Task<bool> PresentAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct)
        {
            Shown.Add((terms.AcceptanceToken, forUpdate));
            return Task.FromResult(_answers.Dequeue());
        }
    }

    /// <summary>Keeps the task as the Task Scheduler maps it back: the store's executable, and the SID it runs as.</summary>
    private sealed class MemoryTaskStore(AutomaticUpdateTaskAuthority authority, string executable) : IAutomaticUpdateTaskStore
    {
        /// <summary>
        /// Null means no task is registered; tests assign it directly to seed one.
        /// </summary>
        public AppTaskDefinition? Task;

        public AutomaticUpdateTaskAuthority Authority => authority;

        public AutomaticUpdateTaskLoadResult Load() =>
            Task is null ? AutomaticUpdateTaskLoadResult.NotFound : AutomaticUpdateTaskLoadResult.Loaded(Task);

        /// <summary>
        /// The stored path comes from the constructor and OwnerSid copies PrincipalUserId, so a
        /// loaded task looks owned by the account it runs as.
        /// </summary>
        public void Save(AppTaskDefinition definition) => Task = new AppTaskDefinition
        {
            TaskName = definition.TaskName, Enabled = definition.Enabled, Arguments = definition.Arguments, Path = executable,
            RunLevel = definition.RunLevel, PrincipalLogonType = definition.PrincipalLogonType, PrincipalUserId = definition.PrincipalUserId,
            OwnerSid = definition.PrincipalUserId, DaysInterval = definition.DaysInterval, StartBoundary = definition.StartBoundary,
            RunOnlyIfIdle = definition.RunOnlyIfIdle, TriggerEnabled = definition.TriggerEnabled,
        };

        public void Delete() => Task = null;

        public void Dispose() { }
    }

    /// <summary>A scheduled-task object with no task registered under its name.</summary>
    private sealed class UnregisteredApplicationTask(string folderPath, string taskName) : IApplicationTask
    {
        /// <summary>
        /// Counts of SaveTask, DeleteTask and Dispose calls for tests to assert on.
        /// </summary>
        public int Saved, Deleted, Disposed;

        public AppTaskDefinition AppTask { get; set; } = new() { TaskName = taskName };
        public Microsoft.Win32.TaskScheduler.Task? Task => null;
        public string TaskExecArguments => "";
        public string TaskExePath => "QuickInstaller.exe";
        public string TaskFolderPath => folderPath;
        public string TaskName => taskName;
        public void DeleteTask() => Deleted++;
        public void GetTask() { }
        /// <summary>
        /// Counts the save and always reports success.
        /// </summary>
        public bool SaveTask() => ++Saved > 0;
        public bool MapAppTaskDefinition() => false;
        public void Dispose() => Disposed++;
    }

    /// <summary>
    /// Each run is answered with the next queued outcome, and every request is recorded for
    /// inspection.
    /// </summary>
    private sealed class RecordingLauncher(params ClientUpdateCoordinatorOutcome[] outcomes) : IClientUpdateCoordinatorLauncher
    {
        private readonly Queue<ClientUpdateCoordinatorOutcome> _outcomes = new(outcomes);
        public readonly List<ClientUpdateLaunchRequest> Requests = [];

        public Task<ClientUpdateLaunchResult> RunAsync(ClientUpdateLaunchRequest request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new ClientUpdateLaunchResult(_outcomes.Dequeue()));
        }
    }

    [TestMethod]
    public void The_command_line_the_task_writes_parses_back_and_travels_as_a_second_instance_message()
    {
        // Each combination of automatic flags must parse back to both check flags plus the
        // matching automatic flags.
        foreach (var (installed, portable, expected) in new[]
                 {
                     (false, false, CheckBoth),
                     (true, false, CheckBoth | ScheduledUpdateSelection.AutomaticInstalled),
                     (false, true, CheckBoth | ScheduledUpdateSelection.AutomaticPortable),
                     (true, true, UpdateBoth),
                 })
        {
            // The generated command line is split on spaces, as the parser receives it.
            var arguments = AutomaticUpdateTaskRegistration.CreateArguments(installed, portable).Split(' ');
            ScheduledClientInvocation.TryParseArguments(arguments, out var invocation).ShouldBeTrue(string.Join(' ', arguments));
            invocation!.Selection.ShouldBe(expected);

            // The parsed invocation also travels as a message with a versioned prefix and parses
            // back to an equal value.
            var message = invocation.ToMessage();
            message.ShouldStartWith("SCHEDULED_UPDATE_V1|");
            ScheduledClientInvocation.TryParseMessage(message, out var forwarded).ShouldBeTrue();
            forwarded.ShouldBe(invocation);
        }

        // Refused: no --updatecheck switch, a check list other than installed then portable,
        // --applyupdates with no list, a repeated entry, or an unknown word.
        foreach (var rejected in new[]
                 {
                     "installed portable", "--updatecheck portable installed", "--updatecheck installed",
                     "--updatecheck installed portable --applyupdates", "--updatecheck installed portable --applyupdates installed installed",
                     "--updatecheck installed portable --applyupdates everything",
                 })
            ScheduledClientInvocation.TryParseArguments(rejected.Split(' '), out _).ShouldBeFalse(rejected);

        // Messages are refused with another version prefix, an empty Guid, a selection written
        // with a plus sign, or selection values 4 or 0.
        var id = Guid.NewGuid().ToString("N");
        foreach (var rejected in new[] { $"SCHEDULED_UPDATE_V2|{id}|3", $"SCHEDULED_UPDATE_V1|{Guid.Empty:N}|3", $"SCHEDULED_UPDATE_V1|{id}|+3", $"SCHEDULED_UPDATE_V1|{id}|4", $"SCHEDULED_UPDATE_V1|{id}|0" })
            ScheduledClientInvocation.TryParseMessage(rejected, out _).ShouldBeFalse(rejected);
    }

    [TestMethod]
    public async Task A_scheduled_run_is_admitted_only_while_no_foreground_work_holds_the_client()
    {
        // One gate is consulted by both the admission check and the session.
        using var gate = new ForegroundActivityGate();
        var admission = new ForegroundIdleScheduledAutomaticUpdateAdmission(gate);
        // The runtime factory throws, so the test fails if a run is started while foreground work
        // holds the gate.
        var session = new ScheduledClientSession(() => throw new InvalidOperationException("No run may start under foreground work."), gate);
        const ScheduledUpdateSelection selection = CheckBoth | ScheduledUpdateSelection.AutomaticInstalled;

        admission.Allows(selection).ShouldBeTrue();
        admission.Allows(ScheduledUpdateSelection.AutomaticInstalled).ShouldBeFalse(); // updates a list it does not check

        // Entering returns a handle. While it is held, admission refuses and a run exits Busy
        // without ever building a runtime.
        var foreground = await gate.EnterAsync(CancellationToken.None);
        admission.Allows(selection).ShouldBeFalse();
        ((ScheduledUpdateExitCode)await session.RunAsync(Guid.NewGuid(), selection)).ShouldBe(ScheduledUpdateExitCode.Busy);

        // Disposing the handle releases the gate, and admission is allowed again.
        foreground.Dispose();
        admission.Allows(selection).ShouldBeTrue();
    }

    [TestMethod]
    public async Task A_run_exits_with_its_outcome_and_reports_only_failures_the_last_run_did_not_have()
    {
        // Failed items carry InstallFailed as their reason; other outcomes carry None.
        static AutomaticUpdateRunItem Item(Guid package, AutomaticUpdateRunItemOutcome outcome) =>
            new("App", package, "1.0", "2.0", outcome, outcome == AutomaticUpdateRunItemOutcome.Failed ? AutomaticUpdateRunItemReason.InstallFailed : AutomaticUpdateRunItemReason.None);
        Guid updated = Guid.NewGuid(), failing = Guid.NewGuid(), failingLater = Guid.NewGuid();
        // The installed list succeeds, then fails one package, then fails that package again plus
        // a new one. The fourth, check-only run must not apply, since a fourth call would index
        // past these three lists.
        var installed = new RunTarget(
            [Item(updated, AutomaticUpdateRunItemOutcome.Updated)],
            [Item(failing, AutomaticUpdateRunItemOutcome.Failed)],
            [Item(failing, AutomaticUpdateRunItemOutcome.Failed), Item(failingLater, AutomaticUpdateRunItemOutcome.Failed)]);
        // The portable list never has items to report.
        var portable = new RunTarget([], [], []);
        var presenter = new RunPresenter();
        var resumed = 0;
        using var gate = new ForegroundActivityGate();
        // The last-run record is a JSON file under the test folder, carried from run to run. The
        // runtime is built anew for each run, and the callback counts resumes.
        var session = new ScheduledClientSession(() => new ScheduledUpdateRuntime(installed, portable, new AutomaticUpdateBatchOptions(_ => Task.FromResult(false)),
            new JsonAutomaticUpdateRunRecordStore(Path.Combine(_folder, "runs", "last-run.json")), presenter, () => resumed++), gate);
        async Task<ScheduledUpdateExitCode> Run(ScheduledUpdateSelection selection) => (ScheduledUpdateExitCode)await session.RunAsync(Guid.NewGuid(), selection);

        (await Run(UpdateBoth)).ShouldBe(ScheduledUpdateExitCode.Success);
        (await Run(UpdateBoth)).ShouldBe(ScheduledUpdateExitCode.PartialFailure);
        (await Run(UpdateBoth)).ShouldBe(ScheduledUpdateExitCode.PartialFailure);
        (await Run(CheckBoth)).ShouldBe(ScheduledUpdateExitCode.Success); // only checks: nothing applied

        // NewFailures holds only packages that did not fail last time: run 2 reports failing, run
        // 3 only failingLater though both failed, and runs 1 and 4 report nothing.
        presenter.Outcomes.Select(outcome => outcome.NewFailures.Select(item => item.PackageUid)).ShouldBe([[], [failing], [failingLater], []]);
        // The outcome still lists every item of the run, so run 3 has both failures.
        presenter.Outcomes[2].Items.Count.ShouldBe(2);
        // Prepare is called on both lists each run, announcing available updates only in the
        // check-only run.
        installed.Announced.ShouldBe([false, false, false, true]);
        portable.Announced.ShouldBe([false, false, false, true]);
        // The resume callback runs once per run, whatever the outcome.
        resumed.ShouldBe(4);
    }

    [TestMethod]
    public void The_integration_record_follows_the_executable_and_never_keeps_privileged_authorization()
    {
        // The record's folder does not exist yet; registering creates it.
        var record = Path.Combine(_folder, "state", "scheduled-integration.json");
        string executable = NewFile("QuickInstaller.exe"), moved = NewFile("Moved.exe");
        var integration = new ScheduledIntegration(new JsonScheduledIntegrationStore(record));

        integration.Evaluate(executable).State.ShouldBe(ScheduledIntegrationState.NotRegistered); // no file yet
        // Privileged authorization is requested here but written as false, and it loads back as
        // false.
        integration.Register(ScheduledEdition.Portable, executable, authorizePrivilegedOperations: true);
        File.ReadAllText(record).ShouldContain("\"PrivilegedAuthorizationEnabled\": false");
        new JsonScheduledIntegrationStore(record).Load().ShouldBe(new ScheduledIntegrationRegistration(ScheduledEdition.Portable, executable, false));
        integration.Evaluate(executable).ShouldBe(new ScheduledIntegrationStatus(ScheduledIntegrationState.Valid, executable));
        // Evaluating from a different executable reports Moved together with the path on record.
        integration.Evaluate(moved).ShouldBe(new ScheduledIntegrationStatus(ScheduledIntegrationState.Moved, executable));

        // Repair moves the record to the new path. Deleting that file afterwards turns the state
        // to Missing.
        integration.Repair(moved);
        integration.Evaluate(moved).State.ShouldBe(ScheduledIntegrationState.Valid);
        File.Delete(moved);
        integration.Evaluate(moved).State.ShouldBe(ScheduledIntegrationState.Missing);
        Directory.GetFiles(Path.GetDirectoryName(record)!).ShouldBe([record]); // no temporary file left behind

        // A hand-edited true in the file still loads as false.
        File.WriteAllText(record, File.ReadAllText(record).Replace("\"PrivilegedAuthorizationEnabled\": false", "\"PrivilegedAuthorizationEnabled\": true"));
        new JsonScheduledIntegrationStore(record).Load()!.PrivilegedAuthorizationEnabled.ShouldBeFalse();
        // A JSON null record throws InvalidDataException and a truncated one throws JsonException,
        // instead of either reading as not registered.
        File.WriteAllText(record, "null");
        Should.Throw<InvalidDataException>(() => integration.Evaluate(executable));
        File.WriteAllText(record, "{");
        Should.Throw<JsonException>(() => integration.Evaluate(executable));

        // Removing the record returns the state to NotRegistered.
        integration.Remove();
        integration.Evaluate(executable).State.ShouldBe(ScheduledIntegrationState.NotRegistered);
    }

    [TestMethod]
    public void Only_this_accounts_task_is_taken_over_rewritten_and_removed()
    {
        const string sid = "S-1-5-21-1000", otherSid = "S-1-5-21-2000", name = "QuickInstaller Update Check";
        var executable = NewFile("QuickInstaller.exe");
        // Builds a task in the other layout: slash switches in upper case, a three-day interval,
        // the highest run level, and an owner SID given by the caller.
        AppTaskDefinition Released(string owner) => new()
        {
            TaskName = name, Enabled = true, TriggerEnabled = true, Arguments = "/CHECKAPPUPDATES /INSTALLED /PORTABLE", DaysInterval = 3,
            RunLevel = TaskRunLevel.Highest, PrincipalLogonType = TaskLogonType.InteractiveToken, OwnerSid = owner, Path = executable,
        };
        // The current store's folder uses limited run levels throughout. The two other stores sit
        // in other folders, one holding a task owned by this SID and one a task owned by another
        // SID.
        var current = new MemoryTaskStore(new("\\QI User", name, sid, TaskLogonType.InteractiveToken, TaskRunLevel.LUA, TaskRunLevel.LUA), executable);
        var released = new MemoryTaskStore(new("\\QI", name, sid, TaskLogonType.InteractiveToken, TaskRunLevel.LUA, TaskRunLevel.Highest), executable) { Task = Released(sid) };
        var foreign = new MemoryTaskStore(new("\\QuickInstaller", name, sid, TaskLogonType.InteractiveToken, TaskRunLevel.LUA, TaskRunLevel.Highest), executable) { Task = Released(otherSid) };
        // Registration writes through the current store and inspects the two others as tasks it
        // may take over.
        using var registration = new AutomaticUpdateTaskRegistration(new JsonScheduledIntegrationStore(Path.Combine(_folder, "integration.json")), current,
            new AutomaticUpdateProductIdentity("QuickInstaller", "QI", "QuickInstaller", name), [released, foreign]);
        // The options ask for disabled, no automatic updates and a one-day interval. With
        // PreserveReleasedTaskState the new task instead takes Enabled, the three-day interval and
        // both update choices from the released task.
        var keepReleased = new AutomaticUpdateTaskOptions(false, false, false, 1, DateTime.Today, false, PreserveReleasedTaskState: true);

        registration.Evaluate(executable).State.ShouldBe(ScheduledIntegrationState.NotRegistered);
        // Reconcile writes the owned task under this account's folder with the new switch syntax,
        // while its run level stays limited and it runs as this SID.
        var status = registration.Reconcile(keepReleased);

        (status.State, status.OwnedTaskPath).ShouldBe((ScheduledIntegrationState.Valid, "\\QI User\\" + name));
        current.Task!.Arguments.ShouldBe("--updatecheck installed portable --applyupdates installed portable");
        (current.Task.Enabled, current.Task.DaysInterval, current.Task.RunLevel, current.Task.PrincipalUserId).ShouldBe((true, (short?)3, TaskRunLevel.LUA, sid));
        // The taken-over task is deleted from its old place, while the other account's task is
        // left alone.
        released.Task.ShouldBeNull();
        foreign.Task.ShouldNotBeNull();

        // Seeding this account's slot with another account's task makes evaluation report Missing
        // with no owned path or definition.
        var theirs = current.Task = Released(otherSid); // another account's task in this account's place
        (registration.Evaluate(executable) is { State: ScheduledIntegrationState.Missing, OwnedTaskPath: null, Definition: null }).ShouldBeTrue();
        // Reconcile throws rather than overwrite that task, and Remove leaves the very same object
        // in place.
        Should.Throw<InvalidOperationException>(() => registration.Reconcile(keepReleased));
        registration.Remove(executable);
        current.Task.ShouldBeSameAs(theirs);
        foreign.Task.ShouldNotBeNull();
        // After Remove, evaluation reports NotRegistered even though the other account's task
        // still sits in the slot.
        registration.Evaluate(executable).State.ShouldBe(ScheduledIntegrationState.NotRegistered);
    }

    [TestMethod]
    public void The_task_store_opens_only_its_own_task_and_flags_a_task_of_another_shape()
    {
        var authority = new AutomaticUpdateTaskAuthority("\\QI User", "Check", "S-1-5-21-1000", TaskLogonType.InteractiveToken, TaskRunLevel.LUA, TaskRunLevel.LUA);
        // The store constructor throws ArgumentException when the reader's folder differs from the
        // authority's, or when the task object it supplies has another name.
        Should.Throw<ArgumentException>(() => new ApplicationTaskAutomaticUpdateTaskStore(new ApplicationTaskReader("\\QI", "Check", () => new UnregisteredApplicationTask("\\QI", "Check")), authority));
        Should.Throw<ArgumentException>(() => new ApplicationTaskAutomaticUpdateTaskStore(new ApplicationTaskReader("\\QI User", "Check", () => new UnregisteredApplicationTask("\\QI User", "Other")), authority));

        // This task object counts its saves, deletes and disposals; after the using block they are
        // 1, 0 and 1, so Delete did not call DeleteTask and disposing the store disposed the task
        // once.
        var task = new UnregisteredApplicationTask("\\QI User", "Check");
        using (var store = new ApplicationTaskAutomaticUpdateTaskStore(new ApplicationTaskReader("\\QI User", "Check", () => task), authority))
        {
            // With nothing registered, Load returns the shared NotFound instance.
            store.Load().ShouldBeSameAs(AutomaticUpdateTaskLoadResult.NotFound);
            var definition = new AppTaskDefinition { TaskName = "Check", Arguments = "--updatecheck installed portable" };
            // Save gives the task object this very definition before saving it.
            store.Save(definition);
            task.AppTask.ShouldBeSameAs(definition);
            store.Delete(); // nothing registered: nothing to delete
        }
        (task.Saved, task.Deleted, task.Disposed).ShouldBe((1, 0, 1));

        // One of each count is the shape accepted here; each rejected case changes a single count.
        ApplicationTaskAutomaticUpdateTaskStore.HasExpectedDefinitionShape(1, 1, 1, 1).ShouldBeTrue();
        ApplicationTaskAutomaticUpdateTaskStore.HasExpectedDefinitionShape(2, 2, 1, 1).ShouldBeFalse(); // a second program
        ApplicationTaskAutomaticUpdateTaskStore.HasExpectedDefinitionShape(1, 0, 1, 1).ShouldBeFalse(); // not a program
        ApplicationTaskAutomaticUpdateTaskStore.HasExpectedDefinitionShape(1, 1, 2, 1).ShouldBeFalse(); // a second trigger
        ApplicationTaskAutomaticUpdateTaskStore.HasExpectedDefinitionShape(1, 1, 1, 0).ShouldBeFalse(); // not daily
    }

    [TestMethod]
    public void The_coordinator_reads_back_the_launch_it_is_given_for_either_edition()
    {
        // The embedded licence supplies the acceptance token that the installed launch carries.
        var eula = EmbeddedClientEula.Load();
        var executable = Path.Combine(_folder, "QuickInstaller.exe");
        IReadOnlyList<string> restart = ["/MINIMIZED"], none = [];
        // Test-channel installed options. The portable variant is derived from them, with
        // deployment mode and install scope cleared and a different runtime.
        var installed = new WindowsClientUpdateLauncherOptions(new Uri("https://updates.example.com/"), "1.2.0.0", executable, _folder,
            ClientReleaseChannel.Test, ClientEdition.Installed, ClientDeploymentMode.Machine, InstallScopeType.User, "win-x64");
        var portable = installed with { Channel = ClientReleaseChannel.Production, Edition = ClientEdition.Portable, DeploymentMode = null, InstallScope = null, RuntimeIdentifier = "win-any" };

        // The second argument to BuildArguments comes back in the matching field of the parsed
        // command line.
        var installedArguments = new WindowsClientUpdateLauncher(installed).BuildArguments(new ClientUpdateLaunchRequest(ClientUpdateTrigger.Restart, false, restart, eula), 4242);
        // An installed client's pass copies the coordinator's whole folder, a portable one only its executable.
        CoordinatorProcessSnapshot.IsInstalledEntry(installedArguments).ShouldBeTrue();
        // RestartArguments is a list that record equality compares by reference, so it is checked
        // on its own and then copied over before the rest is compared.
        var parsed = CoordinatorCommandLine.Parse(installedArguments);
        parsed.RestartArguments.ShouldBe(restart);
        (parsed with { RestartArguments = restart }).ShouldBe(new CoordinatorCommandLine(installed.ServiceUrl, ClientReleaseChannel.Test, ClientEdition.Installed,
            ClientDeploymentMode.Machine, InstallScopeType.User, "win-x64", "1.2.0.0", ClientUpdateTrigger.Restart, 4242, executable, null, restart, eula.AcceptanceToken));

        // The portable request carries no licence, so no token is parsed back. The portable line
        // also carries the folder where the installed one has null.
        var portableArguments = new WindowsClientUpdateLauncher(portable).BuildArguments(new ClientUpdateLaunchRequest(ClientUpdateTrigger.Manual, false, none), 7);
        CoordinatorProcessSnapshot.IsInstalledEntry(portableArguments).ShouldBeFalse();
        parsed = CoordinatorCommandLine.Parse(portableArguments);
        parsed.RestartArguments.ShouldBeEmpty();
        (parsed with { RestartArguments = none }).ShouldBe(new CoordinatorCommandLine(portable.ServiceUrl, ClientReleaseChannel.Production, ClientEdition.Portable,
            null, null, "win-any", "1.2.0.0", ClientUpdateTrigger.Manual, 7, executable, _folder, none));
    }

    [TestMethod]
    public async Task Accepted_terms_are_not_asked_again_but_a_changed_text_is()
    {
        var terms = EmbeddedClientEula.Load();
        // Changing the text and recomputing its SHA-256 yields terms whose acceptance must be
        // asked for again.
        var changedText = terms.FullText + " Amended.";
        var changed = terms with { FullText = changedText, ContentSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(changedText))) };
        var path = Path.Combine(_folder, "eula", "accepted.json");
        // Queued answers: decline, accept, decline.
        var presenter = new EulaPresenter(false, true, false);
        // A non-interactive start defers without showing the terms. The first interactive start
        // takes the decline and the second the accept.
        var service = new EulaAcceptanceService(new JsonEulaAcceptanceStore(path), presenter, NullLogger<EulaAcceptanceService>.Instance);

        (await service.AdmitStartupAsync(terms, interactive: false, CancellationToken.None)).ShouldBe(StartupEulaOutcome.Deferred);
        (await service.AdmitStartupAsync(terms, interactive: true, CancellationToken.None)).ShouldBe(StartupEulaOutcome.Declined);
        (await service.AdmitStartupAsync(terms, interactive: true, CancellationToken.None)).ShouldBe(StartupEulaOutcome.Continue);

        // A new service over the same file reads the acceptance back and continues without asking.
        var nextStart = new EulaAcceptanceService(new JsonEulaAcceptanceStore(path), presenter, NullLogger<EulaAcceptanceService>.Instance);
        (await nextStart.AdmitStartupAsync(terms, interactive: true, CancellationToken.None)).ShouldBe(StartupEulaOutcome.Continue);
        // Acceptance is tied to the terms' content, so the changed text counts as not accepted,
        // and its prompt takes the remaining decline.
        nextStart.IsAccepted(changed).ShouldBeFalse();
        (await nextStart.AdmitStartupAsync(changed, interactive: true, CancellationToken.None)).ShouldBe(StartupEulaOutcome.Declined);

        // Exactly three prompts, none of them for an update; the deferred start and the restarted
        // accepted start showed nothing.
        presenter.Shown.ShouldBe([(terms.AcceptanceToken, false), (terms.AcceptanceToken, false), (changed.AcceptanceToken, false)]);
        File.WriteAllText(path, "null"); // an unreadable record asks again rather than skipping the terms
        nextStart.IsAccepted(terms).ShouldBeFalse();
    }

    [TestMethod]
    public async Task The_programs_own_check_gets_the_published_release_and_a_client_without_one_gets_no_update()
    {
        // A fresh local service for this test, disposed when the test ends.
        await using var service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await service.StartAsync();
        var serviceUrl = new Uri(service.Urls.First() + "/");
        var software = new SoftwareClient(new ApiClient(new HttpClient(), new HttpClient(), QuickInstallerClientCredentials.ApiKey, QuickInstallerClientCredentials.ClientId,
            QuickInstallerClientCredentials.Scope, new MemoryTokenStore(), new ApiEndpointProvider(() => serviceUrl, () => serviceUrl), NullLoggerFactory.Instance));
        // As ViewModelLocator composes the program's build identity.
        var options = new WindowsClientUpdateLauncherOptions(serviceUrl, "1.0.0.0", Path.Combine(_folder, "QuickInstaller.exe"), _folder,
            ClientBuildIdentity.Channel, ClientBuildIdentity.Edition, ClientDeploymentMode.Machine, InstallScopeType.Machine, ClientBuildIdentity.RuntimeIdentifier);
        var events = new List<string>();
        // Each orchestration gets a launcher that stages once, a presenter that accepts once and a
        // shared licence file, and it logs its outcomes as strings.
        ClientUpdateOrchestrationService Updates(WindowsClientUpdateLauncherOptions launch)
        {
            var updates = new ClientUpdateOrchestrationService(launch, software, new RecordingLauncher(ClientUpdateCoordinatorOutcome.Staged),
                new EulaAcceptanceService(new JsonEulaAcceptanceStore(Path.Combine(_folder, "accepted.json")), new EulaPresenter(true), NullLogger<EulaAcceptanceService>.Instance),
                NullLogger<ClientUpdateOrchestrationService>.Instance, () => { });
            updates.InteractiveUpdateStaged += (_, version) => events.Add("staged " + version);
            updates.InteractiveNoUpdate += (_, _) => events.Add("no update");
            updates.InteractiveFailure += (_, _) => events.Add("failed");
            return updates;
        }

        await Updates(options).ManualAsync(CancellationToken.None);
        await Updates(options with { RuntimeIdentifier = "win-arm64" }).ManualAsync(CancellationToken.None);

        events.ShouldBe(["staged 2.0.0.0", "no update"]);
    }

    [TestMethod]
    public async Task A_manual_check_stages_a_newer_release_and_the_restart_applies_it_with_the_accepted_licence()
    {
        // Licence text placed in the release JSON; the expected token is derived from it below.
        const string licence = "QuickInstaller licence terms, revision 2026.12.";
        var package = Directory.CreateDirectory(Path.Combine(_folder, "releases", "portable")).FullName;
        File.WriteAllText(Path.Combine(package, "QuickInstaller.exe"), "client");
        var releases = Path.Combine(_folder, "releases", "client-releases.json");
        File.WriteAllText(releases, $$"""
            [ { "channel": "Production", "edition": "Portable", "runtimeIdentifier": "win-any", "version": "2.0.0.0", "minimumVersion": "1.0.0.0",
                "releaseDate": "2026-12-01T00:00:00Z", "packageFolder": "portable", "signedFiles": [],
                "eula": { "revision": "2026.12", "requiresAcceptance": true, "changeSummary": "New terms.", "fullText": "{{licence}}" } } ]
            """);
        // The --releases argument points the service at this release list.
        await using var service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0", "--releases", releases]);
        await service.StartAsync();
        var serviceUrl = new Uri(service.Urls.First() + "/");
        var software = new SoftwareClient(new ApiClient(new HttpClient(), new HttpClient(), QuickInstallerClientCredentials.ApiKey, QuickInstallerClientCredentials.ClientId,
            QuickInstallerClientCredentials.Scope, new MemoryTokenStore(), new ApiEndpointProvider(() => serviceUrl, () => serviceUrl), NullLoggerFactory.Instance));
        var options = new WindowsClientUpdateLauncherOptions(serviceUrl, "1.0.0.0", Path.Combine(_folder, "client", "QuickInstaller.exe"), Path.Combine(_folder, "client"),
            ClientReleaseChannel.Production, ClientEdition.Portable, null, null, "win-any");
        var eulaPresenter = new EulaPresenter(true);
        var eula = new EulaAcceptanceService(new JsonEulaAcceptanceStore(Path.Combine(_folder, "accepted.json")), eulaPresenter, NullLogger<EulaAcceptanceService>.Instance);
        // The launcher answers the check with Staged and the restart with Applied.
        var launcher = new RecordingLauncher(ClientUpdateCoordinatorOutcome.Staged, ClientUpdateCoordinatorOutcome.Applied);
        var exits = 0;
        // The last argument counts exit requests; applying the update asks the client to exit
        // once.
        var updates = new ClientUpdateOrchestrationService(options, software, launcher, eula, NullLogger<ClientUpdateOrchestrationService>.Instance, () => exits++);
        var events = new List<string>();
        updates.InteractiveCheckStarted += (_, _) => events.Add("checking");
        updates.InteractiveUpdateStaged += (_, version) => events.Add("staged " + version);
        updates.InteractiveNoUpdate += (_, _) => events.Add("no update");
        updates.InteractiveFailure += (_, _) => events.Add("failed");
        updates.ApplyStarting += (_, _) => events.Add("applying");
        updates.ApplyCompleted += (_, e) => events.Add("applied " + e.Outcome);

        // The check stages the release, and the restart then launches the apply with the given
        // restart argument.
        await updates.ManualAsync(CancellationToken.None);
        await updates.RestartToUpdateAsync(["/MINIMIZED"], CancellationToken.None);

        events.ShouldBe(["checking", "staged 2.0.0.0", "applying", "applied Applied"]);
        exits.ShouldBe(1);
        // The token is the revision, a colon, then the lowercase hex SHA-256 of the full licence
        // text.
        var token = "2026.12:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(licence)));
        eulaPresenter.Shown.ShouldBe([(token, true)]); // asked once, on the check
        // Both launches carry the token accepted during the check, so the restart does not show
        // the terms again.
        launcher.Requests.Select(request => (request.Trigger, request.AcceptedEula?.AcceptanceToken)).ShouldBe([(ClientUpdateTrigger.Manual, token), (ClientUpdateTrigger.Restart, token)]);
        // A coordinator command line built from the restart request carries that token and the
        // single restart argument.
        var coordinator = CoordinatorCommandLine.Parse(new WindowsClientUpdateLauncher(options).BuildArguments(launcher.Requests[1], 1));
        (coordinator.AcceptedEula, coordinator.RestartArguments.Single()).ShouldBe((token, "/MINIMIZED"));

        var current = new ClientUpdateOrchestrationService(options with { ClientVersion = "2.0.0.0" }, software, launcher, eula, NullLogger<ClientUpdateOrchestrationService>.Instance, () => exits++);
        current.InteractiveNoUpdate += (_, _) => events.Add("no update");
        await current.ManualAsync(CancellationToken.None);
        events[^1].ShouldBe("no update");
        // It reports no update and launches nothing, so the request count stays at two.
        launcher.Requests.Count.ShouldBe(2);
    }
}
