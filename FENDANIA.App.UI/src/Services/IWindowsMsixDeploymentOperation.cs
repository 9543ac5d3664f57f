/*
 * Internal wrapper that exposes a Windows async status and a boolean result.
 */
namespace FENDANIA.App.UI.Services;

internal interface IWindowsMsixDeploymentOperation
{
    Windows.Foundation.AsyncStatus Status { get; }

    bool GetResult();
}
