/*
 * Null-object registration: Evaluate ignores its path and reports Unknown with no task path or
 * definition. Reconcile throws, Remove and Dispose do nothing, and one shared Instance serves all
 * callers.
 */
namespace FENDANIA.App.UI.Services;

internal sealed class UnavailableAutomaticUpdateTaskRegistration : IAutomaticUpdateTaskRegistration
{
    public static UnavailableAutomaticUpdateTaskRegistration Instance { get; } = new();

    public AutomaticUpdateTaskStatus Evaluate(string currentRunExecutablePath) =>
        new(
            FENDANIA.PrivilegedOperations.ScheduledIntegrationState.Unknown,
            ownedTaskPath: null,
            definition: null,
            requiresCanonicalRewrite: false);

    public AutomaticUpdateTaskStatus Reconcile(AutomaticUpdateTaskOptions request) =>
        throw new InvalidOperationException(
            "Automatic-update task registration is not composed.");

    public void Remove(string currentRunExecutablePath)
    {
    }

    public void Dispose()
    {
    }
}
