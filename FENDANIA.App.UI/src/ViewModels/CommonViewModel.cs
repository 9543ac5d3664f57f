using System.ComponentModel;
using System.Windows;
using ZalnoRia.Core;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.Windows.Helpers;
using ZalnoRia.Core.Windows.IO;
using ZalnoRia.Core.WPF;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Presentation;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Base of every screen's view model: logger, settings, the status line (through the shared
/// IStatusPresenter), the busy state and the commands that open files, folders and web pages.
/// </summary>
public abstract class CommonViewModel : ObservableRecipient, ICommonViewModel
{
    private bool _isBusy;
    private int _statusPresentationSuppression;

    /// <summary>
    /// Without a presenter the view model gets its own, so its status line still works on its own
    /// (designers and dialogs).
    /// </summary>
    protected CommonViewModel(ILogger logger, SettingsModel settings, IStatusPresenter? statusPresenter = null)
    {
        Logger = logger;
        Settings = settings;
        StatusPresenter = statusPresenter ?? new StatusPresenter();
        StatusPresenter.PropertyChanged += StatusPresenterOnPropertyChanged;
    }

    public ILogger Logger { get; }

    public SettingsModel Settings { get; }

    public IStatusPresenter StatusPresenter { get; }

    /// <summary>
    /// How long (ms) a transient status message stays on the status line.
    /// </summary>
    public int RefreshTimeout { get; set; } = 5000;

    public string ProductName => AppStartupInfo.ProductName;

    public string? CurrentStatus => StatusPresenter.PrimaryText;

    public string? CurrentStatusDetailed => StatusPresenter.DetailedText;

    public virtual bool IsBusy
    {
        get => _isBusy;
        set
        {
            SetProperty(ref _isBusy, value);
            OnPropertyChanged(nameof(IsNotBusy));
            OnPropertyChanged(nameof(IsBusyVisible));
            OnPropertyChanged(nameof(IsBusyInvisible));
        }
    }

    public bool IsNotBusy => !IsBusy;

    public Visibility IsBusyVisible => IsBusy.ToVisibility();

    public Visibility IsBusyInvisible => (!IsBusy).ToVisibility();

    #region Status

    public void PresentStatus(StatusPresentationEvent presentation)
    {
        // Inside a SuppressStatusPresentation scope (background maintenance) nothing reaches the
        // status line.
        if (Volatile.Read(ref _statusPresentationSuppression) > 0)
        {
            return;
        }

        StatusPresenter.Publish(presentation);
    }

    public void PublishStatus(
        StatusFieldChange primary,
        StatusFieldChange detailed,
        StatusPresentationTone tone = StatusPresentationTone.Information,
        StatusPresentationLifetime? lifetime = null,
        OccurrenceId? occurrenceId = null)
    {
        PresentStatus(new StatusPresentationEvent(
            occurrenceId ?? OccurrenceId.New(),
            GetType().Name,
            primary,
            detailed,
            tone,
            lifetime ?? StatusPresentationLifetime.UntilReplaced,
            lifetime ?? StatusPresentationLifetime.UntilReplaced));
    }

    /// <summary>
    /// Keeps this view model's status events off the status line until the scope is disposed;
    /// scopes nest.
    /// </summary>
    public StatusPresentationScope SuppressStatusPresentation()
    {
        Interlocked.Increment(ref _statusPresentationSuppression);
        return new StatusPresentationScope(this);
    }

    public sealed class StatusPresentationScope : IDisposable
    {
        private CommonViewModel? _owner;

        internal StatusPresentationScope(CommonViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // A second Dispose does not lift another scope's suppression.
            if (Interlocked.Exchange(ref _owner, null) is { } owner)
            {
                Interlocked.Decrement(ref owner._statusPresentationSuppression);
            }
        }
    }

    /// <summary>
    /// A request that timed out (no answer from the server) is shown in a message box; other
    /// failures are left to the status line and the log.
    /// </summary>
    public void ShowErrorIfTimeout(Exception ex)
    {
        if (ex.GetMostInnerException() is TimeoutException ||
            ex is TimeoutException or TaskCanceledException { InnerException: TimeoutException })
        {
            ex.ShowErrorMessageBox(getInnerMostEx: false);
        }
    }

    private void StatusPresenterOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IStatusPresenter.PrimaryText):
                OnPropertyChanged(nameof(CurrentStatus));
                break;
            case nameof(IStatusPresenter.DetailedText):
                OnPropertyChanged(nameof(CurrentStatusDetailed));
                break;
        }
    }

    #endregion Status

    #region Files, folders and web

    public void OpenInternet(Uri uri) => uri.OpenUrl();

    public void OpenInternet(string url) => url.OpenUrl();

    private RelayCommand<string>? _openLocationCommand;
    public RelayCommand<string> OpenLocationCommand => _openLocationCommand ??= new(
        path => ShellHelper.OpenLocation(path!),
        path => path.DirectoryOrFileExists());

    private RelayCommand<string>? _executeFileCommand;
    public RelayCommand<string> ExecuteFileCommand => _executeFileCommand ??= new(
        path => ShellHelper.OpenFile(path!),
        path => path.FileExists());

    /// <summary>
    /// Runs the target without checking that it exists first (a command line or a shell target).
    /// </summary>
    private RelayCommand<string>? _executeFileForcedCommand;
    public RelayCommand<string> ExecuteFileForcedCommand => _executeFileForcedCommand ??= new(
        path => ShellHelper.OpenFile(path!),
        path => !string.IsNullOrWhiteSpace(path));

    private RelayCommand<string>? _openInternetCommand;
    public RelayCommand<string> OpenInternetCommand => _openInternetCommand ??= new(
        url => url!.OpenUrl(),
        url => url.IsValidUrl(true));

    private RelayCommand<string>? _searchInternetCommand;
    public RelayCommand<string> SearchInternetCommand => _searchInternetCommand ??= new(
        text => SearchWeb.SearchGoogle(text),
        text => !string.IsNullOrWhiteSpace(text));

    public string? BrowseForLocation(string? path, string defaultFolder) =>
        (string.IsNullOrWhiteSpace(path) ? defaultFolder : path).BrowseForFolder();

    public void BrowseForLocation(string? path, string defaultFolder, Action<string?> setAction) =>
        setAction(BrowseForLocation(path, defaultFolder));

    #endregion Files, folders and web
}
