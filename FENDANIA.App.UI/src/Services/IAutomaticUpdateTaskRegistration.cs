/*
 * Disposable registration of the automatic update task. Evaluate returns a task status for an
 * executable path, Reconcile returns one for the requested options, and Remove takes the path.
 */
namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateTaskRegistration : IDisposable
{
    AutomaticUpdateTaskStatus Evaluate(
        string currentRunExecutablePath);

    AutomaticUpdateTaskStatus Reconcile(
        AutomaticUpdateTaskOptions request);

    void Remove(string currentRunExecutablePath);
}
