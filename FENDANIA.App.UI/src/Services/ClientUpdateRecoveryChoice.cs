/*
 * Choices returned by IClientUpdateRecoveryDialog, with Cancel as the zero default.
 */
namespace FENDANIA.App.UI.Services;

public enum ClientUpdateRecoveryChoice
{
    Cancel,

    Retry,

    Repair
}
