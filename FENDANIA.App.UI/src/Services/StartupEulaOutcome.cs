/*
 * Startup EULA results returned by IEulaAcceptanceService.AdmitStartupAsync.
 */
namespace FENDANIA.App.UI.Services;

public enum StartupEulaOutcome
{
    Continue,

    Deferred,

    Declined
}
