using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// Whether the running process may use the privileged host installed under its product root. The host trusts only
/// callers whose code the current user cannot change, so a product root the user can write to makes it unavailable.
/// </summary>
public static class PrivilegedHostAvailability
{
    /// <summary>Rights that let the holder replace or add code in the folder.</summary>
    private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public static PrivilegedHostAvailabilityResult EvaluateCurrentProcess(string productRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new PrivilegedHostAvailabilityResult(
                false, PrivilegedHostAvailabilityStatus.UnsupportedPlatform, "The privileged helper runs on Windows only.");
        }

        if (string.IsNullOrWhiteSpace(productRoot) || !Path.IsPathFullyQualified(productRoot)
            || !File.Exists(Path.Combine(productRoot, PrivilegedProductNames.HostExecutableName)))
        {
            return new PrivilegedHostAvailabilityResult(
                false, PrivilegedHostAvailabilityStatus.InvalidProductRoot, "The privileged helper is not installed with QuickInstaller.");
        }

        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User is null)
        {
            return new PrivilegedHostAvailabilityResult(
                false, PrivilegedHostAvailabilityStatus.CallerIdentityUnavailable, "The current user could not be identified.");
        }

        return IsWritableWithoutAdministrator(new DirectoryInfo(productRoot), identity)
            ? new PrivilegedHostAvailabilityResult(
                false, PrivilegedHostAvailabilityStatus.CallerCodeRootWritable,
                "The QuickInstaller folder can be changed without administrator rights.")
            : new PrivilegedHostAvailabilityResult(true, PrivilegedHostAvailabilityStatus.Available);
    }

    /// <summary>
    /// Reads the folder's own access rules for the user and its groups. The Administrators group is left out: its
    /// rights need elevation, which is what the host stands for.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsWritableWithoutAdministrator(DirectoryInfo root, WindowsIdentity identity)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var principals = (identity.Groups ?? [])
            .Append(identity.User!)
            .Where(sid => sid != administrators)
            .ToHashSet();
        FileSystemRights allowed = 0, denied = 0;
        foreach (FileSystemAccessRule rule in root.GetAccessControl()
                     .GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) || !principals.Contains(rule.IdentityReference))
                continue;

            if (rule.AccessControlType == AccessControlType.Deny)
                denied |= rule.FileSystemRights;
            else
                allowed |= rule.FileSystemRights;
        }

        return (allowed & ~denied & WriteRights) != 0;
    }
}
