using System;
using System.Threading;
using System.Threading.Tasks;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Feedback dialog: general feedback, or feedback for one app when the opener sets AppInfo and
/// AppContextData. The report goes to the service with the current log files.
/// </summary>
public class FeedbackViewModel : CommonViewModel
{
    private readonly ICommonViewModel _host;
    private AsyncRelayCommand? _submitCommand;

    public FeedbackViewModel(ICommonViewModel host, ILogger logger, SettingsModel settings)
        : base(logger, settings)
    {
        _host = host;
        Email = settings.UserEmail;
    }

    public UserFeedbackType FeedbackType { get; set; } = UserFeedbackType.General;

    /// <summary>
    /// Data of the app the feedback is about; null for general feedback.
    /// </summary>
    public string? AppInfo { get; set; }

    public string? AppContextData { get; set; }

    private string? _subject;
    public string? Subject
    {
        get => _subject;
        set
        {
            if (SetProperty(ref _subject, value)) SubmitCommand.NotifyCanExecuteChanged();
        }
    }

    private string? _message;
    public string? Message
    {
        get => _message;
        set
        {
            if (SetProperty(ref _message, value)) SubmitCommand.NotifyCanExecuteChanged();
        }
    }

    private string? _email;
    public string? Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    private bool _replyRequest;
    public bool ReplyRequest
    {
        get => _replyRequest;
        set => SetProperty(ref _replyRequest, value);
    }

    /// <summary>
    /// Set once the service accepted the report; the dialog's closing handler then shows
    /// SubmittedMessage.
    /// </summary>
    public bool IsSubmitted { get; private set; }

    public string SubmittedMessage => Loc.Get("FeedbackView.Submitted");

    public AsyncRelayCommand SubmitCommand => _submitCommand ??= new AsyncRelayCommand(
        SubmitAsync,
        () => !IsSubmitted && !string.IsNullOrWhiteSpace(Subject) && !string.IsNullOrWhiteSpace(Message));

    private async Task SubmitAsync()
    {
        // The e-mail is checked (and offered for saving) before anything is sent.
        var email = Email?.Trim() ?? string.Empty;
        if (!Settings.ConfirmEmailOnSubmit(email)) return;

        var feedback = new QIUserFeedback
        {
            Subject = Subject!.Trim(),
            Message = Message!.Trim(),
            // App feedback carries the app's data; general feedback names the page it was sent
            // from.
            Context = FeedbackType == UserFeedbackType.App
                ? string.Join(Environment.NewLine, new[] { AppInfo, AppContextData }.Where(value => !string.IsNullOrWhiteSpace(value)))
                : _host.GetType().Name,
            Email = email,
            FeedbackType = FeedbackType,
            ReplyRequest = ReplyRequest,
            LogFiles = FeedbackLogBundle.CreateDefault().ToList()
        };

        try
        {
            await Ioc.Default.GetRequiredService<IQuickInstallerClient>()
                .SubmitFeedbackAsync(feedback, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The dialog stays open with the text, so the user can send it again.
            Logger.TryLogOccurrence(
                FailureOccurrence.For(ex),
                LogLevel.Error,
                QuickInstallerEventIds.FeedbackSubmission,
                ex,
                "Sending feedback failed.");
            Loc.Get("FeedbackView.SendFailed").ShowErrorBox(Loc.Get("FeedbackView.Title"));
            return;
        }

        IsSubmitted = true;
        OnPropertyChanged(nameof(IsSubmitted));
        SubmitCommand.NotifyCanExecuteChanged();
        DialogHost.CloseDialogCommand.Execute(parameter: null, target: null);
    }
}
