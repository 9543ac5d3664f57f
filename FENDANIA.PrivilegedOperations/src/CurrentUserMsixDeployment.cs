/*
 * Checks MSIX artifact paths and package family names, then hands install, update and remove
 * requests to an injected platform adapter. Install only turns the artifact into a file URI.
 * Update and remove first look up the live current-user registration for the trimmed family name,
 * and reject it unless its family name matches and it has a full name. Cancellation is checked
 * after validation and again after the lookup, before each platform call; install passes no token
 * to the platform.
 */
namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// Performs only current-user MSIX deployment. The concrete platform adapter must bind deployments to the current
/// user's AppX repository.
/// </summary>
public sealed class CurrentUserMsixDeployment : ICurrentUserMsixDeployment
{
    /// <summary>
    /// The single collaborator: every registration lookup and deployment call goes through it, and
    /// the constructor rejects null.
    /// </summary>
    private readonly ICurrentUserMsixDeploymentPlatform _platform;

    /// <summary>
    /// Create a current-user MSIX deployment service.
    /// </summary>
    /// <param name="platform">Current-user AppX deployment platform.</param>
    public CurrentUserMsixDeployment(ICurrentUserMsixDeploymentPlatform platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    /// <inheritdoc/>
    public Task<bool> InstallAsync(string artifactPath, CancellationToken cancellationToken)
    {
        // Validation runs before the cancellation check, so a bad path throws even when
        // cancellation was already requested.
        var packageUri = GetPackageUri(artifactPath);

        cancellationToken.ThrowIfCancellationRequested();
        return _platform.AddPackageAsync(packageUri);
    }

    /// <inheritdoc/>
    public Task<bool> UpdateAsync(string artifactPath, string packageFamilyName, CancellationToken cancellationToken)
    {
        var packageUri = GetPackageUri(artifactPath);
        var familyName = NormalizeFamilyName(packageFamilyName);

        cancellationToken.ThrowIfCancellationRequested();
        var resolvedPackage = ResolveLivePackage(familyName);
        // Checked again after the lookup, so a cancellation requested during it stops the call
        // before the platform update begins.
        cancellationToken.ThrowIfCancellationRequested();
        return _platform.UpdatePackageAsync(packageUri, resolvedPackage, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<bool> RemoveAsync(string packageFamilyName, CancellationToken cancellationToken)
    {
        var familyName = NormalizeFamilyName(packageFamilyName);

        cancellationToken.ThrowIfCancellationRequested();
        var resolvedPackage = ResolveLivePackage(familyName);
        cancellationToken.ThrowIfCancellationRequested();
        return _platform.RemovePackageAsync(resolvedPackage, cancellationToken);
    }

    private static Uri GetPackageUri(string artifactPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
        // Relative paths resolve against the current working directory, so the existence check and
        // the returned URI refer to the same absolute file.
        var fullPath = Path.GetFullPath(artifactPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The prepared MSIX artifact is no longer available.", fullPath);
        }

        var extension = Path.GetExtension(fullPath);
        // The comparison ignores case: "App.MSIXBUNDLE" passes, while "app.appx" or a path with no
        // extension throws.
        if (!extension.Equals(".msix", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".msixbundle", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Current-user deployment accepts only an intact MSIX or MSIXBundle artifact.");
        }

        return new Uri(fullPath);
    }

    private static string NormalizeFamilyName(string packageFamilyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageFamilyName);
        // The trimmed value is also what the registration check compares against, so "
        // Sample.App_x " and "Sample.App_x" resolve the same way.
        return packageFamilyName.Trim();
    }

    private RegisteredMsixPackage ResolveLivePackage(string familyName)
    {
        var resolvedPackage = _platform.ResolveCurrentUserPackage(familyName)
            ?? throw new InvalidOperationException("The current-user MSIX registration is no longer available.");

        // This rejects an adapter result for a different family or one without a full name. Letter
        // case may differ, since the comparison ignores it.
        if (!resolvedPackage.PackageFamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(resolvedPackage.PackageFullName))
        {
            throw new InvalidOperationException("The live current-user MSIX registration did not match the requested package family.");
        }

        return resolvedPackage;
    }
}
