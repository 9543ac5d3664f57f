using ZalnoRia.Core.Common.InstallPackage;
using FENDANIA.Models.Shared;

namespace FENDANIA.PrivilegedOperations;

// Inspects an artifact and yields the install package's information.
public interface IArtifactInspector
{
    /// <summary>
    /// Yields the package information for the artifact named in the request.
    /// </summary>
    InstallPackageInfo Inspect(
        ArtifactInspectionRequest request,
        CancellationToken cancellationToken = default);
}
