namespace FENDANIA.App.UI.Services;

/// <summary>The coordinator exited with an outcome. A null outcome means no outcome could be
/// determined.</summary>
public sealed class ClientUpdateApplyCompletedEventArgs(ClientUpdateCoordinatorOutcome? outcome) : EventArgs
{
    /// <summary>
    /// Null when no outcome could be determined; handlers must check for it.
    /// </summary>
    public ClientUpdateCoordinatorOutcome? Outcome { get; } = outcome;
}
