/*
 * Install, update and remove each return a success flag. Install needs only an artifact path,
 * remove needs only a package family name, and update needs both.
 */
namespace FENDANIA.PrivilegedOperations;

// Executor boundary for current-user MSIX lifecycle operations.
public interface ICurrentUserMsixDeployment
{
    Task<bool> InstallAsync(string artifactPath, CancellationToken cancellationToken);
    Task<bool> UpdateAsync(string artifactPath, string packageFamilyName, CancellationToken cancellationToken);
    Task<bool> RemoveAsync(string packageFamilyName, CancellationToken cancellationToken);
}
