using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Shows the once-only sharing offer while the consent coordinator still asks for it and the main
/// window is visible and active. Chosen settings are applied through the caller's callback;
/// continuing without sharing applies both choices off; a dismissed dialog applies nothing. The
/// offer is marked as made once the dialog has closed. Called from the UI thread.
/// </summary>
public sealed class DiagnosticConsentOfferCoordinator : IDiagnosticConsentOfferCoordinator
{
    /// <summary>Keeps a second activation from opening the dialog while the first is still open.</summary>
    private readonly SemaphoreSlim _presentationGate = new(1, 1);
    private readonly IDiagnosticConsentCoordinator _consent;
    private readonly IDiagnosticConsentOfferPresenter _presenter;
    private readonly ILogger<DiagnosticConsentOfferCoordinator> _logger;
    private bool _presentedThisSession;

    public DiagnosticConsentOfferCoordinator(
        IDiagnosticConsentCoordinator consent,
        IDiagnosticConsentOfferPresenter presenter,
        ILogger<DiagnosticConsentOfferCoordinator> logger)
    {
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async ValueTask<bool> PresentIfEligibleAsync(
        Func<bool> isWindowVisibleAndActive,
        Func<SharingConsentChoices, CancellationToken, Task> applySharingChoices,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(isWindowVisibleAndActive);
        ArgumentNullException.ThrowIfNull(applySharingChoices);
        if (_presentedThisSession || !_consent.ShouldOffer || !isWindowVisibleAndActive())
        {
            return false;
        }

        await _presentationGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the gate: a call that waited behind an open dialog must not
            // show it a second time.
            if (_presentedThisSession || !_consent.ShouldOffer || !isWindowVisibleAndActive())
            {
                return false;
            }

            var result = await _presenter.PresentAsync(cancellationToken);
            _presentedThisSession = true;
            var choices = result.Decision switch
            {
                DiagnosticConsentOfferDecision.ApplyChoices => result.Choices,
                DiagnosticConsentOfferDecision.ContinueWithoutSharing => new SharingConsentChoices(false, false),
                _ => null,
            };
            if (choices is not null)
            {
                await applySharingChoices(choices, cancellationToken);
            }

            try
            {
                _consent.MarkOffered();
            }
            catch (Exception exception)
            {
                // The session flag still keeps the offer from returning before the next launch.
                _logger.LogWarning(exception, "The sharing offer was shown, but that could not be recorded.");
            }

            return true;
        }
        finally
        {
            _presentationGate.Release();
        }
    }
}
