using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

using ZalnoRia.Core.Compression;
using ZalnoRia.Core.Windows.Threading;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Events;
using ZalnoRia.InstalledApps.Services;
using ZalnoRia.InstalledApps.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using FENDANIA.App.Models;
using FENDANIA.App.UI.Extensions;
using FENDANIA.App.UI.Services;
using FENDANIA.App.UI.Windows;
using FENDANIA.App.Web.Contracts.Api.Admin;
using FENDANIA.ClientUpdate.Contracts;

using Simplified.Models.App;

using Syncfusion.Data;


namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Bundles the arguments needed to refresh the generated filter model.
/// </summary>
public sealed class AppsPresentationResetEventArgs : EventArgs
{
    /// <summary>
    /// Carries only the viewport disposition; handlers read it to decide whether the grid keeps its
    /// page or returns to the top.
    /// </summary>
    public AppsPresentationResetEventArgs(
        AppsViewportDisposition viewportDisposition)
    {
        ViewportDisposition = viewportDisposition;
    }

    /// <summary>
    /// Gets whether the active grid page should remain stable or return to the top.
    /// </summary>
    public AppsViewportDisposition ViewportDisposition { get; }
}
