/*
 * Fixed edition markers and the resource name for the portable privileged host. Being constants,
 * their values are copied into referencing assemblies when those are built.
 */
namespace FENDANIA.PrivilegedOperations;

public static class PortablePrivilegedHostIdentity
{
    public const string CallerEditionMarker = "QuickInstaller/Portable";
    public const string HostEditionMarker = "QuickInstaller/PortableCatalogHost";
    public const string ResourceName = "QuickInstaller.Portable.PrivilegedHost.exe";
}
