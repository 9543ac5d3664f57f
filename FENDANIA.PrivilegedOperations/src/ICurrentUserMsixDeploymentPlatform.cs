/*
 * Resolves a current-user package by family name, which may come back null, then adds, updates or
 * removes it. Update and remove act on the resolved package, and add takes no cancellation token.
 */
namespace FENDANIA.PrivilegedOperations;

// Windows platform seam for the current-user MSIX branch.
public interface ICurrentUserMsixDeploymentPlatform
{
    RegisteredMsixPackage? ResolveCurrentUserPackage(string packageFamilyName);
    Task<bool> AddPackageAsync(Uri packageUri);
    Task<bool> UpdatePackageAsync(Uri packageUri, RegisteredMsixPackage package, CancellationToken cancellationToken);
    Task<bool> RemovePackageAsync(RegisteredMsixPackage package, CancellationToken cancellationToken);
}
