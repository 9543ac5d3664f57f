/*
 * Extends the installer view model with what an app row exposes: its host, log identity, catalog
 * install directory and locale id, and a logger. Feedback has its own settings and host, separate
 * from RowSettings and Host. Other feedback members are a flag for a local check, a flag for
 * handling failures on the row, and a method that builds URL data and a body from an installer.
 */
using FENDANIA.Models.Shared;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.Models.Shared.V1;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels;

public interface IAppRowViewModel : ISWInstallerViewModel
{
    IAppRowHost Host { get; }

    string AppLogIdentity { get; }

    string CatalogInstallerInstallDirectory { get; }

    int CatalogInstallerLocaleId { get; }

    SettingsModel RowSettings { get; }

    SettingsModel FeedbackSettings { get; }

    bool RequiresLocalFeedbackCheck { get; }

    IAppRowHost FeedbackHost { get; }

    (string UrlData, string Body) CreateFeedbackData(SWInstaller installer);

    bool HandlesFeedbackFailureOnRow { get; }

    ILogger SoftwarePageLogger { get; }
}
