namespace FENDANIA.Models.Shared.V1.ClientUpdates;

/// <summary>How the desktop client is deployed: installed by its setup, or a portable folder.</summary>
public enum ClientEdition
{
    Installed,
    Portable,
}

public enum ClientReleaseChannel
{
    Production,
    Test,
}

/// <summary>Where the client lives: installed for the machine, or a portable folder.</summary>
public enum ClientDeploymentMode
{
    Machine,
    Portable,
}

/// <summary>What started a client update run; passed to the coordinator by name as --trigger.</summary>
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
