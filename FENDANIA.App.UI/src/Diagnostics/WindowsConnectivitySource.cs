using System.Net.NetworkInformation;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Reads whether Windows has any usable network connection; Unknown when the query fails.
/// </summary>
public sealed class WindowsConnectivitySource : IWindowsConnectivitySource
{
    public NetworkConnectivityState GetState()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable()
                ? NetworkConnectivityState.Internet
                : NetworkConnectivityState.NoInternet;
        }
        catch (NetworkInformationException)
        {
            return NetworkConnectivityState.Unknown;
        }
    }
}
