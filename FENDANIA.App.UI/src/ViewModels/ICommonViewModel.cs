/*
 * Declares what view models share: settings, a logger, status presentation, product name, and
 * string-parameter commands for locations, files and web searches, on top of IBusyModel.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Presentation;

namespace FENDANIA.App.UI.ViewModels;

public interface ICommonViewModel : IBusyModel
{     
    Models.SettingsModel Settings { get; }
    ILogger Logger { get; }    
    IStatusPresenter StatusPresenter { get; }
    void PresentStatus(StatusPresentationEvent presentation);
    string ProductName { get; }
    RelayCommand<string> OpenLocationCommand { get; }
    RelayCommand<string> ExecuteFileCommand { get; }
    RelayCommand<string> ExecuteFileForcedCommand { get; }    
    RelayCommand<string> OpenInternetCommand { get; }
    RelayCommand<string> SearchInternetCommand { get; }
    string? CurrentStatus { get; }
    string? CurrentStatusDetailed { get; }
    /// <summary>
    /// There are two overloads: this one returns the chosen path, which may be null, and the next
    /// one passes it to setAction instead.
    /// </summary>
    string? BrowseForLocation(string? path, string defaultFolder);
    void BrowseForLocation(string? path, string defaultFolder, Action<string?> setAction);
}
