/*
 * Shared values for artifact inspection: the version of the result schema, the execution level
 * read from a manifest, and who must run the artifact.
 */
namespace FENDANIA.Models.Shared;

public static class ArtifactInspectionContract
{
    public const int CurrentSchemaVersion = 2;
}

public enum RequestedExecutionLevel : short
{
    NotApplicable = 0,
    AsInvoker = 1,
    RequireAdministrator = 2,
    HighestAvailable = 3,
    /// <summary>
    /// Missing and Inconclusive sit beside the three Windows manifest levels, so an absent or
    /// unreadable manifest stays distinct from asInvoker.
    /// </summary>
    Missing = 4,
    Inconclusive = 5,
}

public enum PrivilegeRequirement : short
{
    InteractiveUser = 0,
    Administrator = 1,
    InstallerManaged = 2,
}
