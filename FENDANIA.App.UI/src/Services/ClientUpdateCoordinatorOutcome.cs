/*
 * Eight outcomes of a client update coordinator run, with NoUpdate as the zero default.
 */
namespace FENDANIA.App.UI.Services;

public enum ClientUpdateCoordinatorOutcome
{
    NoUpdate,

    Staged,

    Applied,

    RestartRequired,

    Deferred,

    Rejected,

    Failed,

    AcceptanceRequired
}
