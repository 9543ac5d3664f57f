/*
 * Builds a maintenance target from an optional registration path and an optional product name.
 */
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public interface IRegisteredMaintenanceTargetSource
{
    RegisteredMaintenanceTarget Create(
        string? registrationPath,
        string? productName);
}
