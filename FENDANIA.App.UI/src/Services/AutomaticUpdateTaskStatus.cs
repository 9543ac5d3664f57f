using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// How the automatic-update integration stands for the current executable. OwnedTaskPath and
/// Definition are set only when the task exists and belongs to this account.
/// </summary>
public sealed record AutomaticUpdateTaskStatus
{
    public AutomaticUpdateTaskStatus(
        ScheduledIntegrationState state,
        string? ownedTaskPath,
        AppTaskDefinition? definition,
        bool requiresCanonicalRewrite)
    {
        State = state;
        OwnedTaskPath = ownedTaskPath;
        Definition = definition;
        RequiresCanonicalRewrite = requiresCanonicalRewrite;
    }

    public ScheduledIntegrationState State { get; }

    public string? OwnedTaskPath { get; }

    public AppTaskDefinition? Definition { get; }

    public bool RequiresCanonicalRewrite { get; }
}
