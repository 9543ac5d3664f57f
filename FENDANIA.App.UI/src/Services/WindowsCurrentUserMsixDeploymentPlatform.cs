/*
 * Wraps the Windows PackageManager for the current user. Add, update and remove each start a
 * deployment operation, wrap it in a DeploymentOperation and pass it to CompleteAsync, which polls
 * its status until it leaves Started and turns the outcome into a bool. The lookup returns the
 * first package of a family registered for the current user, or null when there is none.
 */
using FENDANIA.PrivilegedOperations;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Current-user MSIX deployment through the Windows package manager; an operation counts as done once it
/// completed without an extended error.
/// </summary>
internal sealed class WindowsCurrentUserMsixDeploymentPlatform : ICurrentUserMsixDeploymentPlatform
{
    /// <summary>
    /// Shared by every wait, so an operation that finishes just after a check is noticed up to 250
    /// ms later.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly PackageManager _packageManager = new();

    /// <summary>
    /// An empty user security identifier makes FindPackagesForUser search the packages of the user
    /// running the process.
    /// </summary>
    public RegisteredMsixPackage? ResolveCurrentUserPackage(string packageFamilyName)
        => _packageManager.FindPackagesForUser(string.Empty, packageFamilyName)
            .Select(package => new RegisteredMsixPackage(package.Id.FamilyName, package.Id.FullName))
            .FirstOrDefault();

    /// <summary>
    /// No token is passed here, so an add is always waited out to the end.
    /// </summary>
    public Task<bool> AddPackageAsync(Uri packageUri)
        => CompleteAsync(new DeploymentOperation(
            _packageManager.AddPackageAsync(packageUri, null, DeploymentOptions.None)), CancellationToken.None);

    public Task<bool> UpdatePackageAsync(Uri packageUri, RegisteredMsixPackage package, CancellationToken cancellationToken)
        => CompleteAsync(new DeploymentOperation(
            _packageManager.UpdatePackageAsync(packageUri, null, DeploymentOptions.None)), cancellationToken);

    public Task<bool> RemovePackageAsync(RegisteredMsixPackage package, CancellationToken cancellationToken)
        => CompleteAsync(new DeploymentOperation(
            _packageManager.RemovePackageAsync(package.PackageFullName)), cancellationToken);

    /// <summary>
    /// Waits while the operation runs; a cancelled wait leaves the deployment itself running.
    /// </summary>
    internal static async Task<bool> CompleteAsync(IWindowsMsixDeploymentOperation operation, CancellationToken cancellationToken)
    {
        while (operation.Status == AsyncStatus.Started)
        {
            // A cancelled token makes Task.Delay throw OperationCanceledException, which reaches
            // the caller instead of a false result.
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }

        // Canceled and Error statuses give false without GetResult being called.
        return operation.Status == AsyncStatus.Completed && operation.GetResult();
    }

    private sealed class DeploymentOperation(
        IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation) : IWindowsMsixDeploymentOperation
    {
        public AsyncStatus Status => operation.Status;

        public bool GetResult() => operation.GetResults().ExtendedErrorCode is null;
    }
}
