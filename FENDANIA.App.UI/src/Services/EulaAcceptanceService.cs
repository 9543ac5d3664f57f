/*
 * Decides whether the user has accepted a given EULA revision and, if not, asks them through the
 * presenter and records the answer in the store. AdmitStartupAsync chains these steps. An existing
 * acceptance continues, a non-interactive start is deferred without prompting, and otherwise the
 * prompt decides between Continue and Declined.
 */
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public sealed class EulaAcceptanceService : IEulaAcceptanceService
{
    private readonly IEulaAcceptanceStore store;
    private readonly IClientEulaPresenter presenter;
    private readonly ILogger<EulaAcceptanceService> logger;

    public EulaAcceptanceService(IEulaAcceptanceStore store, IClientEulaPresenter presenter, ILogger<EulaAcceptanceService> logger) { this.store = store; this.presenter = presenter; this.logger = logger; }
    public bool IsAccepted(ClientEulaDisclosure terms)
    {
        try { return store.HasAccepted(terms); }
        catch (Exception exception)
        {
            // A store that cannot be read counts as not accepted, so startup falls through to
            // prompting or deferral instead of failing.
            OccurrenceLogger.TryLogOccurrence(logger, FailureOccurrence.For(exception), LogLevel.Error, QuickInstallerEventIds.SettingsFailure, exception, "Reading EULA acceptance for revision {Revision} failed.", terms.Revision);
            return false;
        }
    }
    public async Task<bool> ConfirmAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct)
    {
        if (!await presenter.PresentAsync(terms, forUpdate, ct).ConfigureAwait(false)) return false;
        try { store.RecordAcceptance(terms); }
        catch (Exception exception)
        {
            // A failed write is logged, but the user's acceptance still stands for this call, so
            // the method returns true.
            OccurrenceLogger.TryLogOccurrence(logger, FailureOccurrence.For(exception), LogLevel.Error, QuickInstallerEventIds.SettingsFailure, exception, "Recording EULA acceptance for revision {Revision} failed.", terms.Revision);
        }
        return true;
    }
    public async Task<StartupEulaOutcome> AdmitStartupAsync(ClientEulaDisclosure terms, bool interactive, CancellationToken ct)
    {
        if (IsAccepted(terms)) return StartupEulaOutcome.Continue;
        if (!interactive) return StartupEulaOutcome.Deferred;
        // Passes false for forUpdate, so the presenter is told this is the startup prompt.
        return await ConfirmAsync(terms, false, ct).ConfigureAwait(false) ? StartupEulaOutcome.Continue : StartupEulaOutcome.Declined;
    }
}
