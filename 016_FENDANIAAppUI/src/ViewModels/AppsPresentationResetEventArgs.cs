<<<<<<< HEAD
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

using ZalnoRia.Core.Compression;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;

=======
>>>>>>> wip-vm-base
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
