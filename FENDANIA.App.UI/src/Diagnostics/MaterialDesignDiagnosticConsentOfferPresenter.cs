/*
 * Shows the consent dialog in the DialogRoot host and turns whatever the dialog closes with into
 * an offer result. The view model itself means its sharing choices are applied, the
 * ContinueWithoutSharing decision passes through, and anything else counts as dismissal.
 */
namespace FENDANIA.App.UI.Diagnostics;

using ZalnoRia.Core.WPF;
using MaterialDesignThemes.Wpf;
using FENDANIA.App.UI.ViewModels;

/// <summary>Presents diagnostic-consent choices in the host's existing Material Design dialog root.</summary>
public sealed class MaterialDesignDiagnosticConsentOfferPresenter : IDiagnosticConsentOfferPresenter
{
    /// <summary>Opens diagnostic-consent choices and maps the dialog's close result to an offer result.</summary>
    public async ValueTask<DiagnosticConsentOfferResult> PresentAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var viewModel = new DiagnosticConsentDialogViewModel();

        object? result = await DialogHost.Show(viewModel, "DialogRoot");

        // The token is checked again after the await, so a cancellation that arrives while the
        // dialog is open throws instead of returning the user's choice; the token is not passed to
        // the dialog, so it does not close it.
        cancellationToken.ThrowIfCancellationRequested();
        return result switch
        {
            DiagnosticConsentDialogViewModel selected => new DiagnosticConsentOfferResult(
                DiagnosticConsentOfferDecision.ApplyChoices,
                new SharingConsentChoices(selected.ShareDiagnostics, selected.ShareAnalytics)),
            DiagnosticConsentOfferDecision.ContinueWithoutSharing => new DiagnosticConsentOfferResult(DiagnosticConsentOfferDecision.ContinueWithoutSharing),
            _ => new DiagnosticConsentOfferResult(DiagnosticConsentOfferDecision.Dismissed)
        };
    }
}
