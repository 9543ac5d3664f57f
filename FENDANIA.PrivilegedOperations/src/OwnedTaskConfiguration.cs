/*
 * Records describing the scheduled tasks the program manages. A desired definition is held for
 * both auto-start and daily updates. A readback per kind reports the task as absent, as owned with
 * its definition, or as unavailable with an error. A configuration result pairs an outcome with
 * both readbacks and an optional error.
 */
namespace FENDANIA.PrivilegedOperations;

public sealed record OwnedTaskDefinition(
    OwnedTaskKind Kind,
    string FolderPath,
    string TaskName,
    string Description,
    string Author,
    string ExecutablePath,
    string WorkingDirectory,
    string Arguments,
    bool Enabled,
    OwnedTaskRunLevel RunLevel,
    string PrincipalSid,
    OwnedTaskTriggerKind TriggerKind,
    short? IntervalDays,
    int? StartMinuteOfDay,
    bool OnlyWhenIdle);

public sealed record OwnedTaskDesiredDefinitions(
    OwnedTaskDefinition AutoStart,
    OwnedTaskDefinition DailyUpdates);

public sealed record OwnedTaskReadback(
    OwnedTaskKind Kind,
    OwnedTaskReadbackState State,
    OwnedTaskDefinition? Definition = null,
    string? Error = null)
{
    /// <summary>
    /// Declared outside the positional parameters, so Owned sets it, while Absent and Unavailable
    /// leave it false.
    /// </summary>
    public bool UserWritable { get; init; }

    public static OwnedTaskReadback Absent(OwnedTaskKind kind)
        => new(kind, OwnedTaskReadbackState.Absent);

    /// <summary>
    /// Kind is taken from the definition so the two cannot disagree, and a null definition throws
    /// before any record is built.
    /// </summary>
    public static OwnedTaskReadback Owned(
        OwnedTaskDefinition definition,
        bool userWritable = false)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return new OwnedTaskReadback(definition.Kind, OwnedTaskReadbackState.Owned, definition)
        {
            UserWritable = userWritable
        };
    }

    /// <summary>
    /// Carries the error text but no definition.
    /// </summary>
    public static OwnedTaskReadback Unavailable(OwnedTaskKind kind, string error)
        => new(kind, OwnedTaskReadbackState.Unavailable, Error: error);
}

public sealed record OwnedTaskConfigurationReadback(
    OwnedTaskReadback AutoStart,
    OwnedTaskReadback DailyUpdates);

public sealed record OwnedTaskConfigurationResult(
    OwnedTaskConfigurationOutcome Outcome,
    OwnedTaskConfigurationReadback Readback,
    string? Error = null);
