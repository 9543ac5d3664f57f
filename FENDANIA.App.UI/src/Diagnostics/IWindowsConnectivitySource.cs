namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Product-facing Windows connectivity state. "Internet" is intentionally weaker than
/// any claim that diagnostic delivery to its specific destination will succeed.
/// </summary>
public enum NetworkConnectivityState
{
    /// <summary>
    /// Internet only means general connectivity, not that a report will reach its destination.
    /// </summary>
    Unknown = 0,
    Internet = 1,
    NoInternet = 2,
}

public interface IWindowsConnectivitySource
{
    NetworkConnectivityState GetState();
}
