/*
 * Binds one selected package to the architecture it resolved to when the context was created, and
 * throws if later data no longer fits that binding.
 */
using System;
using ZalnoRia.Core.Common.IO;
using FENDANIA.Models.Shared.V1;
namespace FENDANIA.Models.Shared
{
    public sealed class PackageExecutionException : InvalidOperationException { public PackageExecutionException(string message) : base(message) { } }
    /// <summary>Calculation-bound binding of one selected package and one effective architecture.</summary>
    public sealed class PackageExecutionContext
    {
        public PackageExecutionContext(SWInstaller package, PackageArchitecturePolicy policy, InstallPlatformType? observedArchitecture = null)
        {
            Package = package;
            // Captured once so later checks can detect that Package, which ApplyDownloadMetadata
            // changes in place, now carries a different identity.
            PackageUid = package.PackageUid;
            // With an observed architecture the update rules apply, otherwise normal resolution; a
            // null result throws rather than leaving Architecture unset.
            var resolved = observedArchitecture == null ? policy.Resolve(package.Platforms) : policy.ResolveUpdate(package.Platforms, observedArchitecture.Value);
            if (resolved == null) throw new PackageExecutionException("The package has no runnable architecture.");
            Architecture = resolved.Value;
        }
        public SWInstaller Package { get; }
        public Guid PackageUid { get; }
        public CpuArch Architecture { get; }
        public SWPackage DownloadMetadata { get; private set; }
        public void ValidateCurrent() => Validate(Package.PackageUid, Package.Platforms);
        public void ApplyDownloadMetadata(SWPackage metadata)
        {
            ValidateCurrent();
            // Both checks run before UpdateInstallerValues, so mismatched metadata leaves the
            // package and DownloadMetadata untouched.
            Validate(metadata.PackageUid, metadata.PlatformType);
            Package.UpdateInstallerValues(metadata);
            DownloadMetadata = metadata;
        }
        public string ExpandVariables(string text) { ValidateCurrent(); return SWVariables.ExpandVariables(text, Package.LCID, Architecture); }
        private void Validate(Guid packageUid, InstallPlatformType mask)
        {
            // Admits also fails for an invalid mask, so a refreshed Unknown platform mask is
            // rejected as well.
            if (packageUid != PackageUid || !PackageArchitecturePolicy.Admits(mask, Architecture)) throw new PackageExecutionException("Refreshed package identity or architecture does not match the selected execution context.");
        }
    }
}
