using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared.V1.ClientUpdates;

/// <summary>How the desktop client is deployed: installed by its setup, or a portable folder. Enums go over the wire by name.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ClientEdition>))]
public enum ClientEdition
{
    Installed,
    Portable,
}

[JsonConverter(typeof(JsonStringEnumConverter<ClientReleaseChannel>))]
public enum ClientReleaseChannel
{
    Production,
    Test,
}

/// <summary>Where the client lives: installed for the machine, or a portable folder.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ClientDeploymentMode>))]
public enum ClientDeploymentMode
{
    Machine,
    Portable,
}

/// <summary>What started a client update run; passed to the coordinator by name as --trigger.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ClientUpdateTrigger>))]
public enum ClientUpdateTrigger
{
    Startup,
    Timer,
    Manual,
    Restart,
    Required,
    Repair,
}

public enum CoordinatorLeaseStatus
{
    Acquired,
    Busy,
    Unavailable,
}

public enum CoordinatorFolderOutcome
{
    Cleared,
    Busy,
    Unavailable,
    Failed,
}

/// <summary>How a coordinator pass ended.</summary>
public enum CoordinatorOutcome
{
    NoUpdate,
    Staged,
    Applied,
    RestartRequired,
    Deferred,
    Rejected,
    Failed,
    AcceptanceRequired,
}

/// <summary>
/// The coordinator's exit code for each outcome, shared with the client that starts it. 0 is the
/// first process that only started its temporary copy, 1 an unexpected failure; 12 (deferred) is
/// also what a start returns while another one holds the coordinator folder.
/// </summary>
public static class CoordinatorExitCodeContract
{
    public static int ToExitCode(CoordinatorOutcome outcome) => outcome switch
    {
        CoordinatorOutcome.NoUpdate => 10,
        CoordinatorOutcome.Staged => 11,
        CoordinatorOutcome.Deferred => 12,
        CoordinatorOutcome.Applied => 13,
        CoordinatorOutcome.RestartRequired => 14,
        CoordinatorOutcome.Rejected => 15,
        CoordinatorOutcome.AcceptanceRequired => 16,
        _ => 17,
    };
}
