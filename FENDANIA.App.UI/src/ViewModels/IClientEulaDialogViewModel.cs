/*
 * Exposes the text and the accept and decline labels for a client EULA dialog, where only Revision
 * and ChangeSummary may be null.
 */
namespace FENDANIA.App.UI.ViewModels;

public interface IClientEulaDialogViewModel
{
    string FullText { get; }

    string? Revision { get; }

    string? ChangeSummary { get; }

    string Message { get; }

    string AcceptLabel { get; }

    string DeclineLabel { get; }
}
