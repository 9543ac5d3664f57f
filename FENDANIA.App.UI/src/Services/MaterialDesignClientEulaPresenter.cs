using MaterialDesignThemes.Wpf;
using ZalnoRia.Core.WPF.Helpers;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

/// <summary>Presents the licence terms in the host's Material Design dialog root.</summary>
public sealed class MaterialDesignClientEulaPresenter : IClientEulaPresenter
{
    /// <summary>
    /// Accepted only when the dialog closes with true; any other close, including null from closing
    /// outside the buttons, declines.
    /// </summary>
    public async Task<bool> PresentAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The dialog host lives on the UI thread; a dispatcher already shutting down shows nothing.
        object? result = await (WpfHelper.Invoke(() => DialogHost.Show(new ClientEulaDialogViewModel(terms, forUpdate), "DialogRoot"))
            ?? Task.FromResult<object?>(null));
        // An acceptance given after cancellation is discarded by throwing.
        ct.ThrowIfCancellationRequested();
        return result is true;
    }
}
