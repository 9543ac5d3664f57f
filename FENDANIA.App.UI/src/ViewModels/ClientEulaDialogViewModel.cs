/*
 * Shows an agreement disclosure's text, revision and change summary, and picks the message and
 * button-label localization keys from one flag that marks an update prompt versus a first-use
 * prompt.
 */
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.ViewModels;

public sealed class ClientEulaDialogViewModel : ObservableRecipient, IClientEulaDialogViewModel
{
    private readonly ClientEulaDisclosure _disclosure;
    private readonly bool _forUpdate;

    public ClientEulaDialogViewModel(ClientEulaDisclosure disclosure, bool forUpdate)
    {
        _disclosure = disclosure;
        _forUpdate = forUpdate;
    }

    public string FullText => _disclosure.FullText;
    public string Revision => _disclosure.Revision;
    public string ChangeSummary => _disclosure.ChangeSummary;

    /// <summary>
    /// All three text properties switch on the same flag, so an update prompt always pairs the
    /// update message with the update accept and decline labels.
    /// </summary>
    public string Message => Loc.Get(_forUpdate ? "Eula.MessageUpdate" : "Eula.Message");
    public string AcceptLabel => Loc.Get(_forUpdate ? "Eula.AcceptUpdate" : "Eula.AcceptContinue");
    public string DeclineLabel => Loc.Get(_forUpdate ? "Eula.DeclineUpdate" : "Eula.DeclineExit");
}
