using ZalnoRia.Core;
using ZalnoRia.Core.Windows.Configuration;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Presentation;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Presentation model for the about view; exposes the running application version.
/// </summary>
public class AboutViewModel : CommonViewModel
{
    public AboutViewModel(ILogger logger, SettingsModel settings, IStatusPresenter? statusPresenter = null)
        : base(logger, settings, statusPresenter)
    {
        // Read once at construction; the version cannot change while the process runs, so no
        // change notification is raised for it.
        AppVersion = AppStartupInfo.FileVersion.ToString(3);
    }

    public string AppVersion { get; set; }
}
