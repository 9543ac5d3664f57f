using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Applies user consent transitions atomically at the settings boundary:
/// the new consent state is published to transport/collection before any earlier data is offered
/// for deletion, and no transition claims deletion acknowledgement locally.
/// </summary>
public sealed class DiagnosticConsentSettingsWorkflow
{
    private readonly IDiagnosticConsentCoordinator _consent;
    private readonly IDiagnosticLifecycleService _lifecycle;

    public DiagnosticConsentSettingsWorkflow(
        IDiagnosticConsentCoordinator consent, IDiagnosticLifecycleService lifecycle)
    {
        _consent = consent ?? throw new System.ArgumentNullException(nameof(consent));
        _lifecycle = lifecycle ?? throw new System.ArgumentNullException(nameof(lifecycle));
    }

    /// <summary>Whether diagnostic reports are shared now.</summary>
    public bool IsSharingEnabled => _consent.HasFreshAffirmativeConsent;

    public async Task SetSharingEnabledAsync(bool enabled, CancellationToken ct)
    {
        // Enabling when fresh consent already exists, or disabling when it does not, is a no-op,
        // so no deletion wait is started.
        if (enabled == _consent.HasFreshAffirmativeConsent)
        {
            return;
        }

        if (enabled)
        {
            _consent.Grant();
            return;
        }

        _consent.Withdraw();
        // Withdrawal does not complete until a deletion request is recorded; cancelling ct
        // abandons the wait but leaves consent withdrawn.
        await _lifecycle.WhenDeletionRequestRecordedAsync(ct);
    }

    public async Task ResetAsync(CancellationToken ct)
    {
        // Captured before Reset, since afterwards fresh consent would no longer be seen.
        var requiresDeletion = _consent.HasFreshAffirmativeConsent;
        _consent.Reset();
        if (requiresDeletion)
        {
            await _lifecycle.WhenDeletionRequestRecordedAsync(ct);
        }
    }
}
