/*
 * Builds the automatic-update task registration for one account SID from the product identity and
 * the application paths. Both public factories check their arguments, resolve the SID and hand off
 * to CreateOwnedIntegration. That method picks a coordinator run path for the edition and chooses
 * an authority plan, with or without legacy administrator entries. It builds a store for the
 * current user-context task and one store per legacy authority, then passes them, with the
 * integration store, to AutomaticUpdateTaskRegistration. CreateAuthorityPlan derives every task
 * folder path from the identity's root names.
 */
using Microsoft.Win32.TaskScheduler;
using FENDANIA.PrivilegedOperations;
using System.Security.Principal;

namespace FENDANIA.App.UI.Services
{
    /// <summary>
    /// Constructs the release-time task registration from application-owned configuration rather
    /// than an inspected principal's task state or machine modes.
    /// </summary>
    public static class AutomaticUpdateTaskRegistrationComposition
    {
        /// <summary>
        /// Used only for the current user-context task; legacy task definitions are built with a
        /// separate, fixed description.
        /// </summary>
        private const string CoordinatorDescription =
            "Checks for eligible updates without opening QuickInstaller.";

        /// <summary>
        /// Installer-only composition for the current account: registers the standard user-context
        /// task and carries no legacy administrator task stores.
        /// </summary>
        public static IAutomaticUpdateTaskRegistration CreateInstallerOriginalUserProduction(
            IScheduledIntegrationStore integrationStore,
            AutomaticUpdateProductIdentity identity,
            string applicationDirectory,
            string applicationExecutablePath)
        {
            ArgumentNullException.ThrowIfNull(integrationStore);
            ArgumentNullException.ThrowIfNull(identity);
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationExecutablePath);
            // The SID always comes from the process's own token here, because this factory takes
            // no SID override; a token with no User SID throws below.
            string? principalSid = WindowsIdentity.GetCurrent().User?.Value;
            if (principalSid is null)
            {
                throw new InvalidOperationException(
                    "The current account SID is unavailable for automatic-update task registration.");
            }

            // Edition is fixed to Installed and legacy tasks are excluded, so the plan's legacy
            // list is empty and no legacy stores are created.
            return CreateOwnedIntegration(
                integrationStore,
                identity,
                applicationDirectory,
                applicationExecutablePath,
                principalSid,
                ScheduledEdition.Installed,
                includeAdministratorLegacyTasks: false);
        }

        /// <summary>
        /// Creates the production registration for the current account (or the account of the
        /// given SID, which the elevated copy gets from the user who asked), including the legacy
        /// administrator task stores.
        /// </summary>
        public static IAutomaticUpdateTaskRegistration CreateProduction(
            IScheduledIntegrationStore integrationStore,
            AutomaticUpdateProductIdentity identity,
            string applicationDirectory,
            string applicationExecutablePath,
            bool isPortable,
            string? principalSid = null)
        {
            ArgumentNullException.ThrowIfNull(integrationStore);
            ArgumentNullException.ThrowIfNull(identity);
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationExecutablePath);

            // A caller-supplied SID takes precedence, and the current token is read only when it
            // is null. An empty or whitespace SID is not caught here, but it makes
            // CreateAuthorityPlan throw ArgumentException.
            principalSid ??= WindowsIdentity.GetCurrent().User?.Value;
            if (principalSid is null)
            {
                throw new InvalidOperationException(
                    "The current account SID is unavailable for automatic-update task registration.");
            }

            // The legacy authorities are always planned, but CreateOwnedIntegration turns them
            // into stores only for the Installed edition, so a portable build ends up with none.
            return CreateOwnedIntegration(
                integrationStore,
                identity,
                applicationDirectory,
                applicationExecutablePath,
                principalSid,
                isPortable ? ScheduledEdition.Portable : ScheduledEdition.Installed,
                includeAdministratorLegacyTasks: true);
        }

        /// <summary>
        /// The current authority lives in "\&lt;root&gt; User" with LUA for both run levels, and
        /// the legacy authorities live in the machine-wide root with Highest as the last run level.
        /// For example, with TaskRootName "App" and ReleasedTaskRootName "AppOld", the current
        /// folder is "\App User" and the legacy folders are "\App" and "\AppOld".
        /// </summary>
        internal static AutomaticUpdateTaskRegistrationAuthorityPlan CreateAuthorityPlan(
            AutomaticUpdateProductIdentity identity,
            string principalSid)
        {
            ArgumentNullException.ThrowIfNull(identity);
            ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

            // The leading backslash makes each folder a path from the Task Scheduler root; the
            // local stores strip it again when naming the folder.
            string productFolderPath = "\\" + identity.TaskRootName;
            string userContextFolderPath = "\\" + identity.TaskRootName + " User";
            var current = new AutomaticUpdateTaskAuthority(
                userContextFolderPath,
                identity.CheckTaskName,
                principalSid,
                TaskLogonType.InteractiveToken,
                TaskRunLevel.LUA,
                TaskRunLevel.LUA);

            // Administrator releases retain only their own machine-wide task root as explicit legacy
            // triage evidence. A user-only installation must not attribute another executable merely
            // because both modes can share one generated check-task name.
            var legacy = new List<AutomaticUpdateTaskAuthority>
            {
                new(
                    productFolderPath,
                    identity.CheckTaskName,
                    principalSid,
                    TaskLogonType.InteractiveToken,
                    TaskRunLevel.LUA,
                    TaskRunLevel.Highest),
            };

            // A second legacy entry is added only when the released root name differs. It copies
            // the first entry and changes only FolderPath, so the task name, SID, logon type and
            // run levels stay the same. When the names match, the list holds a single entry.
            if (identity.ReleasedTaskRootName != identity.TaskRootName)
            {
                legacy.Add(legacy[0] with
                {
                    FolderPath = "\\" + identity.ReleasedTaskRootName,
                });
            }

            return new AutomaticUpdateTaskRegistrationAuthorityPlan(current, legacy);
        }

        internal static AutomaticUpdateTaskRegistrationAuthorityPlan CreateInstallerOriginalUserAuthorityPlan(
            AutomaticUpdateProductIdentity identity,
            string principalSid)
        {
            AutomaticUpdateTaskRegistrationAuthorityPlan plan = CreateAuthorityPlan(identity, principalSid);
            // Takes the full plan and clears only Legacy, so the Current authority is identical to
            // the one the production factory would use.
            return plan with { Legacy = Array.Empty<AutomaticUpdateTaskAuthority>() };
        }

        private static IAutomaticUpdateTaskRegistration CreateOwnedIntegration(
            IScheduledIntegrationStore integrationStore,
            AutomaticUpdateProductIdentity identity,
            string applicationDirectory,
            string applicationExecutablePath,
            string principalSid,
            ScheduledEdition edition,
            bool includeAdministratorLegacyTasks)
        {
            // The coordinator path depends on the edition, so installed and portable builds
            // register different executables for the same check task.
            string coordinatorPath = AutomaticUpdateRunPath.ForEdition(
                edition,
                applicationDirectory,
                applicationExecutablePath);
            AutomaticUpdateTaskRegistrationAuthorityPlan authorityPlan = includeAdministratorLegacyTasks
                ? CreateAuthorityPlan(identity, principalSid)
                : CreateInstallerOriginalUserAuthorityPlan(identity, principalSid);

            // The reader targets the current authority's folder and task name. Its task definition
            // is supplied as a factory, with folderName built without the leading backslash, so it
            // names the same "<root> User" folder as the plan.
            var integrationReader = new ApplicationTaskReader(
                authorityPlan.Current.FolderPath,
                authorityPlan.Current.TaskName,
                () => new ApplicationTask(
                    isRunAdmin: false,
                    name: identity.ProductName,
                    taskName: identity.CheckTaskName,
                    description: CoordinatorDescription,
                    delayedStart: null,
                    isStartOnConnectedAvailable: false,
                    startBoundaryExecutePath: coordinatorPath,
                    appDirectory: applicationDirectory,
                    folderName: identity.TaskRootName + " User"));

            // Maps one legacy authority to a store. isRunAdmin is true when the released run level
            // is Highest, which holds for every legacy entry CreateAuthorityPlan produces.
            ApplicationTaskAutomaticUpdateTaskStore CreateLegacyTaskStore(
                AutomaticUpdateTaskAuthority authority)
            {
                bool isRunAdmin = authority.ReleasedRunLevel == TaskRunLevel.Highest;
                return CreateStore(
                    authority,
                    isRunAdmin,
                    "Checks for application updates.");

                ApplicationTaskAutomaticUpdateTaskStore CreateStore(
                    AutomaticUpdateTaskAuthority authority,
                    bool isRunAdmin,
                    string description)
                {
                    // Legacy definitions launch the application executable directly, not the
                    // coordinator path, and carry no application directory. The folder name is the
                    // authority path with its leading backslash removed.
                    return ApplicationTaskAutomaticUpdateTaskStore.ForOwnedFolder(
                        new ApplicationTaskReader(
                            authority.FolderPath,
                            authority.TaskName,
                            () => new ApplicationTask(
                                isRunAdmin,
                                name: identity.ProductName,
                                taskName: authority.TaskName,
                                description: description,
                                delayedStart: null,
                                isStartOnConnectedAvailable: false,
                                startBoundaryExecutePath: applicationExecutablePath,
                                appDirectory: null,
                                folderName: authority.FolderPath.TrimStart('\\'))),
                        authority);
                }
            }

            // Legacy stores are built only for the Installed edition, and a portable edition gets
            // an empty list even when the plan has legacy entries. ToArray materializes the
            // sequence, so each store is created exactly once.
            IReadOnlyList<IAutomaticUpdateTaskStore> legacyStores = edition == ScheduledEdition.Installed
                ? authorityPlan.Legacy
                    .Select(CreateLegacyTaskStore)
                    .ToArray()
                : Array.Empty<ApplicationTaskAutomaticUpdateTaskStore>();
            // The current store wraps the integration reader together with plan.Current, the same
            // authority whose folder and task name the reader was built from.
            return new AutomaticUpdateTaskRegistration(
                integrationStore,
                ApplicationTaskAutomaticUpdateTaskStore.ForOwnedFolder(integrationReader, authorityPlan.Current),
                identity,
                legacyStores);
        }
    }
}
